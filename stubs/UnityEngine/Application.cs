// Stands in for the Unity engine: Application, SystemInfo, PlayerPrefs, Debug and the logger, Social and the Android bridge, with only the members the SDK calls.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer, WindowsPlayer, IPhonePlayer, Android, LinuxPlayer, WebGLPlayer, WSAPlayerX86, WSAPlayerX64, WSAPlayerARM, tvOS
    }

    public enum NetworkReachability
    {
        NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork
    }

    public enum SystemLanguage
    {
        Unknown
    }

    public static class Application
    {
        public delegate void AdvertisingIdentifierCallback(string advertisingId, bool trackingEnabled, string errorMsg);

        private static string persistentPath = Path.Combine(Path.GetTempPath(), "unity3d");

        public static RuntimePlatform platform
        {
            get { return RuntimePlatform.LinuxPlayer; }
        }

        public static string version
        {
            get { return "1.0.0"; }
        }

        public static string unityVersion
        {
            get { return "stand-in"; }
        }

        /// <summary>The stand-in does not know the player's language.</summary>
        public static SystemLanguage systemLanguage
        {
            get { return SystemLanguage.Unknown; }
        }

        /// <summary>No store installed this program.</summary>
        public static string installerName
        {
            get { return null; }
        }

        /// <summary>A real folder, created on use; the host chooses it (the tests use a temporary one).</summary>
        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(persistentPath);
                return persistentPath;
            }
            set { persistentPath = value; }
        }

        public static NetworkReachability internetReachability
        {
            get { return NetworkReachability.ReachableViaLocalAreaNetwork; }
        }

        /// <summary>Not supported on this platform, as on a desktop player.</summary>
        public static bool RequestAdvertisingIdentifierAsync(AdvertisingIdentifierCallback delegateMethod)
        {
            return false;
        }

        /// <summary>Sends OnApplicationQuit to the live behaviours.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour behaviour in Host.Behaviours.ToArray())
                Host.SendMessage(behaviour, "OnApplicationQuit");
        }
    }

    public static class SystemInfo
    {
        public static string deviceModel
        {
            get { return System.Environment.MachineName; }
        }

        public static string operatingSystem
        {
            get { return RuntimeInformation.OSDescription; }
        }
    }

    /// <summary>The stand-in holds no game preferences, so there is nothing to delete.</summary>
    public static class PlayerPrefs
    {
        public static void DeleteAll() { }
    }

    public interface ILogger
    {
        void Log(string tag, object message);
        void LogWarning(string tag, object message);
        void LogError(string tag, object message);
    }

    public static class Debug
    {
        public static ILogger unityLogger { get; } = new ConsoleLogger();

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }

        private sealed class ConsoleLogger : ILogger
        {
            public void Log(string tag, object message)
            {
                Console.WriteLine(tag + message);
            }

            public void LogWarning(string tag, object message)
            {
                Console.WriteLine(tag + "Warning: " + message);
            }

            public void LogError(string tag, object message)
            {
                Console.Error.WriteLine(tag + "Error: " + message);
            }
        }
    }

    /// <summary>There is no Java VM here: every use throws, so none is ever made to dispose.</summary>
    public class AndroidJavaObject : IDisposable
    {
        public AndroidJavaObject()
        {
            throw new NotSupportedException("No Java VM on this platform");
        }

        public T GetStatic<T>(string fieldName)
        {
            throw new NotSupportedException("No Java VM on this platform");
        }

        public T Call<T>(string methodName, params object[] args)
        {
            throw new NotSupportedException("No Java VM on this platform");
        }

        public T CallStatic<T>(string methodName, params object[] args)
        {
            throw new NotSupportedException("No Java VM on this platform");
        }

        public void Dispose()
        {
            throw new NotSupportedException("No Java VM on this platform");
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) { }
    }

    /// <summary>The local user authenticates at once as the machine's user name.</summary>
    public static class Social
    {
        public static SocialPlatforms.ILocalUser localUser { get; } = new LocalUser();

        private sealed class LocalUser : SocialPlatforms.ILocalUser
        {
            public bool authenticated { get; private set; }

            public string id { get; private set; }

            public void Authenticate(Action<bool, string> callback)
            {
                id = System.Environment.UserName;
                authenticated = true;
                callback(true, null);
            }
        }
    }
}

namespace UnityEngine.SocialPlatforms
{
    public interface ILocalUser
    {
        bool authenticated { get; }
        string id { get; }
        void Authenticate(Action<bool, string> callback);
    }
}
