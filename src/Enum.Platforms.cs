 /*
  * Platform values are distinct powers of two, except UNKNOWN, which is -1.
  */
 namespace DRAVETIA
{
    public enum Platform
    {
        UNKNOWN = -1,
        FACEBOOK = 1,
        IOS = 2,
        ANDROID = 4,
        AMAZON = 8,
        WINDOWS = 16,
        DESKTOP = 32,
        TVOS = 64,
        MACOS = 128
    }
}
