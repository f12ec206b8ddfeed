/*
 * Wraps a JSON string and parses it lazily into JsonDynamicItem objects on the first Items() call:
 * an array gives one item per element, a single object one item, anything else none. A lock guards
 * the item list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using CYVIVEX.Kernel;

namespace CYVIVEX.Json
{
    public class JsonDynamicRoot
    {
        #region Fields

        private List<JsonDynamicItem> m_items;

        private string m_json;

        private object m_itemLock = new object();

        #endregion Fields

        #region Constructors

        public JsonDynamicRoot(string json)
        {
            // Only stores the text; parsing waits for Items().
            m_json = json;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Returns default(T) for null or empty input and for any parse failure, which is logged
        /// with EXC_JSON instead of thrown.
        /// </summary>
        protected virtual T ConvertJson<T>(string json)
        {
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    return JsonConvert.DeserializeObject<T>(json);
                }
                catch (System.Exception e)
                {
                    CYVIVEXKernel.LogException(JsonLogCodes.EXC_JSON, this, e);
                }
            }
            return default(T);
        }

        protected virtual void DeserializeContent(string json)
        {
            // With dynamic as the target the checks below pick the case: [{"a":1},{"b":2}] gives
            // two items, {"a":1} one, and a bare number or failed parse none.
            dynamic deserialized = ConvertJson<dynamic>(json);

            if (deserialized != null)
            {
                if (deserialized is JArray)
                {
                    // Every element is cast before any is added, so an element that is not an
                    // object throws with no items added.
                    foreach (var item in ((JArray)deserialized).Cast<JObject>().ToList())
                    {
                        AddItem(new JsonDynamicItem(item));
                    }
                    return;
                }
                else
                if (deserialized is JObject)
                {
                    AddItem(new JsonDynamicItem(deserialized));
                }
            }
        }

        protected void AddItem(JsonDynamicItem item)
        {
            lock (m_itemLock)
            {
                if (m_items == null)
                {
                    m_items = new List<JsonDynamicItem>();
                }
                m_items.Add(item);
            }
        }

        public List<JsonDynamicItem> Items()
        {
            // The lock is reentrant, so AddItem can take it again inside DeserializeContent. If
            // parsing yields no item the list stays null and the next call parses again.
            lock (m_itemLock)
            {
                if (m_items == null)
                {
                    DeserializeContent(m_json);
                }
            }
            // A new list is returned, so callers can change it without touching m_items.
            List<JsonDynamicItem> list = new List<JsonDynamicItem>();
            if (m_items != null)
            {
                list.AddRange(m_items);
            }
            return list;
        }

        #endregion Methods
    }
}
