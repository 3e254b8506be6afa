/*
 * Fetches the promotion list from the server, caches each promo's image as a file under the app's
 * persistent data folder, and hands promos back with their texture loaded. Init should run first,
 * because it creates the storage folder and then starts the fetch as a coroutine on
 * CytaTo.Instance. A response that parses replaces the collection, and every promo whose cached
 * file is missing is downloaded in its own coroutine. Lookups by trigger or id read the cached
 * file into the promo's texture and return the promo only once that texture exists.
 */
using DRAVETIA.Core;
using DRAVETIA.MiniJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace DRAVETIA.Promo
{
    public class PromoManager : IndestructibleSingletonBehaviour<PromoManager>
    {
        /// <summary>
        /// Arguments are folder, promo id and hex MD5 of the asset URL, giving names like
        /// promos/promo-42- followed by 32 hex digits.
        /// </summary>
        private const string STORAGE_FORMAT_FILENAME = "{0}/promo-{1}-{2}";

        /// <summary>
        /// Null until the first successful fetch, so lookups return null before then. Each later
        /// successful fetch replaces it whole.
        /// </summary>
        PromoCollection _promoCollection;

        private string StorageFolderPath
        {
            get
            {
                return Application.persistentDataPath + "/promos";
            }
        }

        /// <summary>
        /// Initializes the manager.
        /// </summary>
        public void Init()
        {
            // The folder must exist before SaveTexture writes into it. Otherwise
            // File.WriteAllBytes throws and the save reports false.
            if (Directory.Exists(StorageFolderPath) == false)
            {
                Directory.CreateDirectory(StorageFolderPath);
            }

            LoadPromos();
        }

        /// <summary>
        /// Loads promos from the server
        /// </summary>
        public void LoadPromos()
        {
            // Returns at once; the fetch completes on later frames, so right after this call
            // _promoCollection still holds its previous value.
            CytaTo.Instance.StartCoroutine(LoadPromosCR());
        }

        /// <summary>
        /// Finds a promo object for a given trigger
        /// </summary>
        /// <param name="trigger"></param>
        /// <returns></returns>
        public PromoEntity GetPromoByTrigger(string trigger)
        {
            if (_promoCollection != null)
            {
                // Compares lowercased strings using invariant rules. Find returns the first match
                // or null.
                PromoEntity promo = _promoCollection.PromoList.Find(x => x.Trigger.ToLowerInvariant() == trigger.ToLowerInvariant());
                // With no match, LoadTexture still runs, fails to build a filename, logs an error
                // and returns false. Its result is ignored, and the Texture check below decides.
                LoadTexture(promo);
                // A promo whose image has never been loaded from the cache has a null Texture and
                // is reported as absent.
                return promo != null && promo.Texture != null ? promo : null;
            }
            return null;
        }

        /// <summary>
        /// Finds a promo by its id
        /// </summary>
        /// <param name="promoId"></param>
        /// <returns></returns>
        public PromoEntity GetPromoById(string promoId)
        {
            if (_promoCollection != null)
            {
                PromoEntity promo = _promoCollection.PromoList.Find(x => x.PromoId.ToLowerInvariant() == promoId.ToLowerInvariant());
                // Reads the file again on every lookup, into the promo's Texture2D.
                LoadTexture(promo);
                return promo != null && promo.Texture != null ? promo : null;
            }
            return null;
        }

        #region Promotions API

        private IEnumerator LoadPromosCR()
        {
            // This coroutine waits on whatever GetRemotePromotions returns; the callback below
            // handles the response.
            yield return PromoAPI.GetRemotePromotions((apiResponse) =>
            {
                if (apiResponse.IsSuccess)
                {
                    try
                    {
                        // Parsed here only to check that the body is a JSON object. FromJson then
                        // parses the same text again.
                        Dictionary<string, object> responseDict = Json.Deserialize(apiResponse.Data) as Dictionary<string, object>;
                        if (responseDict != null)
                        {
                            //Deserialize
                            _promoCollection = new PromoCollection().FromJson(apiResponse.Data);
                            
                            //Download / Cache textures
                            _promoCollection.PromoList.ForEach(x => { DownloadRemoteTexture(x); });
                            
                        }
                    }
                    catch(Exception ex)
                    {
                        // An exception from FromJson leaves the previous collection in place,
                        // while one raised during the download step keeps the new one.
                        Debug.LogError(ex.Message);
                    }
                }
                else
                {
                    Debug.LogError(string.Format("Server return an error code: {0} - {1}", apiResponse.Code, apiResponse.Error));
                }
            });
        }

        /// <summary>
        /// An existing file counts as downloaded without its content being checked. Since the name
        /// hashes the URL, a changed AssetUrl triggers a fresh download.
        /// </summary>
        private void DownloadRemoteTexture(PromoEntity promo)
        {
            string filename = GeneratePromoFilename(promo);
            if (File.Exists(filename) == false)
            {
                CytaTo.Instance.StartCoroutine(DownloadRemoteTextureCR(promo));
            }
            else
            {
                promo.TextureDownloaded = true;
            }
        }

        private IEnumerator DownloadRemoteTextureCR(PromoEntity promo)
        {
            using (WWW www = new WWW(promo.AssetUrl))
            {
                // Suspends until the request finishes, with or without an error.
                yield return www;

                // A failed download saves nothing, so the next LoadPromos downloads it again.
                promo.TextureDownloaded = string.IsNullOrEmpty(www.error) && SaveTexture(promo, www.bytes);
            }
        }

        #endregion

        #region File System

        /// <summary>
        /// Saves a bytes object to a file
        /// </summary>
        /// <param name="promo"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private bool SaveTexture(PromoEntity promo, byte[] bytes)
        {
            try
            {
                string filename = GeneratePromoFilename(promo);
                // An already cached file is never overwritten, and the method still reports true
                // for it.
                if (File.Exists(filename) == false)
                {
                    File.WriteAllBytes(filename, bytes);
                }
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("PromoManager.SaveTexture failed trying to Save data with: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Loads a bytes object from a file
        /// </summary>
        /// <param name="promo"></param>
        /// <returns></returns>
        private bool LoadTexture(PromoEntity promo)
        {
            try
            {
                string filename = GeneratePromoFilename(promo);
                // With no cached file, Texture keeps its current value and the method returns
                // false.
                if (File.Exists(filename) == true)
                {
                    // A 2x2 placeholder made on the first load only; LoadImage resizes it to the
                    // decoded image.
                    if (promo.Texture == null)
                    {
                        promo.Texture = new Texture2D(2, 2); //The size doesn't matter, LoadImage will resize accordingly 
                    }
                    // Decodes the stored image bytes into the texture, replacing its size and
                    // pixels.
                    promo.Texture.LoadImage(File.ReadAllBytes(filename));
                    return true;
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("PromoManager.LoadTexture fail trying to Load stored data with: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Generates a filename for a given promo
        /// </summary>
        /// <param name="promo"></param>
        /// <returns></returns>
        private string GeneratePromoFilename(PromoEntity promo)
        {
            // A null promo or an empty AssetUrl skips to the exception at the end.
            if (promo != null && string.IsNullOrEmpty(promo.AssetUrl) == false)
            {
                using (MD5 md5 = MD5.Create())
                {
                    // Hashing the URL yields a fixed-length name that changes whenever the URL
                    // does.
                    byte[] hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(promo.AssetUrl));

                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hashBytes.Length; i++)
                    {
                        // Each byte becomes two lowercase hex digits, so the 16-byte hash gives 32
                        // characters.
                        sb.Append(hashBytes[i].ToString("x2"));
                    }

                    string filename = string.Format(STORAGE_FORMAT_FILENAME, StorageFolderPath, promo.PromoId, sb.ToString());
                    string folder = Path.GetFullPath(StorageFolderPath);
                    // Requires the resolved file's directory to equal the storage folder exactly,
                    // by ordinal comparison. A PromoId containing a path separator places the file
                    // in another directory, so it fails this check and the method throws.
                    if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(filename)), folder, StringComparison.Ordinal))
                    {
                        return filename;
                    }
                }
            }

            // SaveTexture and LoadTexture catch this and return false.
            throw new Exception("Unable to generate filename for promo.");
        }

        #endregion
    }
}
