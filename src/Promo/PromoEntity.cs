/*
 * Holds one promotion's id, asset URL, link and trigger, which are read from and written to a
 * dictionary under fixed keys. It also carries a texture and a download flag that PromoManager
 * fills in. ToJson goes through ToDictionary.
 */
using DRAVETIA.Core;
using DRAVETIA.Core.Extensions;
using System.Collections.Generic;
using UnityEngine;

namespace DRAVETIA.Promo
{
    public class PromoEntity : IJsonSerializable<PromoEntity>
    {
        private const string KEY_PROMO_ID = "promoId";
        private const string KEY_ASSET_URL = "assetUrl";
        private const string KEY_LINK = "link";
        private const string KEY_TRIGGER = "trigger";

        public string PromoId;
        public string AssetUrl;
        public string Link;
        public string Trigger;
        /// <summary>
        /// Set by PromoManager.LoadTexture from the cached file. Neither this nor TextureDownloaded
        /// is part of the dictionary or JSON form.
        /// </summary>
        public Texture2D Texture;
        public bool TextureDownloaded;

        public PromoEntity()
        {
        }

        /// <summary>
        /// Builds and returns a new PromoEntity instead of filling this one, so callers must use
        /// the return value. Keys with no value fall back to string.Empty.
        /// </summary>
        public PromoEntity FromDictionary(IDictionary<string, object> dictionary)
        {
            return new PromoEntity
            {
                PromoId = dictionary.GetValueOrDefault(KEY_PROMO_ID, string.Empty),
                AssetUrl = dictionary.GetValueOrDefault(KEY_ASSET_URL, string.Empty),
                Link = dictionary.GetValueOrDefault(KEY_LINK, string.Empty),
                Trigger = dictionary.GetValueOrDefault(KEY_TRIGGER, string.Empty)
            };
        }

        /// <summary>
        /// A round trip through ToDictionary and FromDictionary keeps only the four strings, never
        /// Texture or TextureDownloaded.
        /// </summary>
        public IDictionary<string, object> ToDictionary()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();

            param.Add(KEY_PROMO_ID, PromoId);
            param.Add(KEY_ASSET_URL, AssetUrl);
            param.Add(KEY_LINK, Link);
            param.Add(KEY_TRIGGER, Trigger);
            return param;
        }

        public string ToJson()
        {
            return ToDictionary().ToJson();
        }
    }
}
