using DRAVETIA.Core;
using DRAVETIA.Core.Extensions;
using System.Collections.Generic;

namespace DRAVETIA.Promo
{
    /// <summary>
    /// Holds the promo list parsed from the server's "promos" array; PromoList stays null until
    /// FromDictionary finds that array.
    /// </summary>
    public class PromoCollection : IJsonSerializable<PromoCollection>
    {
        private const string KEY_PROMOS = "promos";

        public List<PromoEntity> PromoList { get; private set; }

        public PromoCollection()
        {
        }

        /// <summary>
        /// Creates the object from a json string
        /// </summary>
        /// <param name="jsonString"></param>
        /// <returns></returns>
        public PromoCollection FromJson(string jsonString)
        {
            // A null or unparseable result yields a null dictionary, which FromDictionary treats
            // as "no promos" rather than failing.
            return FromDictionary(jsonString.JsonDeserialize<IDictionary<string, object>>());
        }

        /// <summary>
        /// Creates the object from a dictionary object
        /// </summary>
        /// <param name="dictionary"></param>
        /// <returns></returns>
        public PromoCollection FromDictionary(IDictionary<string, object> dictionary)
        {
            if (dictionary != null)
            {
                List<object> promos = dictionary.GetValueOrDefault<List<object>>(KEY_PROMOS);
                if (promos != null)
                {
                    // The list is replaced only when the key is present, so a response without
                    // "promos" keeps any earlier list.
                    PromoList = new List<PromoEntity>();
                    foreach (object promo in promos)
                    {
                        // Entries that are not string-keyed dictionaries arrive here as null.
                        PromoList.Add(new PromoEntity().FromDictionary(promo as Dictionary<string, object>));
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// Converts the object into a dictionary object
        /// </summary>
        /// <returns></returns>
        public IDictionary<string, object> ToDictionary()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();

            List<IDictionary<string, object>> promosArray = new List<IDictionary<string, object>>();
            // Throws if PromoList is null, which happens when nothing has been loaded yet.
            foreach (PromoEntity promo in PromoList)
            {
                promosArray.Add(promo.ToDictionary());
            }
            param.Add(KEY_PROMOS, promosArray);

            return param;
        }

        /// <summary>
        /// Converts the object into a json string
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            return ToDictionary().ToJson();
        }
    }
}
