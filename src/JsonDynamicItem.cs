/*
 * Wraps a parsed JSON object as a tree of items and offers case-insensitive, type-adjusting reads
 * of its scalar fields. The constructor stores the JObject, then Initialize wraps each nested
 * JObject among its children in a new item, which does the same in turn, so the whole nested tree
 * is built at construction. AddChildren collects those items under a lock, and Children hands out
 * copies of that list. TryGetValue finds a field by name and normalizes its raw value. The generic
 * overload then casts or parses that value, and the other TryGet helpers read fallback chains of
 * named properties.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CYVIVEX.Json
{
    public class JsonDynamicItem
    {
        #region Privates

        /// <summary>
        /// Typed dynamic so that named JSON properties can be read as members, as the TryGet
        /// helpers do; set once in the constructor and never null after it.
        /// </summary>
        protected dynamic Content { get; private set; }
        /// <summary>
        /// Null until the first child is added; Children treats null as an empty list.
        /// </summary>
        private List<JsonDynamicItem> m_children;
        private object m_itemLock = new object();

        #endregion Privates

        #region Constructors

        public JsonDynamicItem(JObject content)
        {
            Content = content ?? throw new ArgumentNullException("content");
            // Initialize is virtual and runs from the base constructor, so an override runs before
            // a derived constructor's body and can't rely on fields set there.
            Initialize(content);
        }

        protected virtual void Initialize(JObject content)
        {
            var children = Content.Children;
            if (children != null)
            {
                //enum children
                foreach (object child in children)
                {
                    // Only nested objects become child items; scalar values and arrays are
                    // skipped. Children are plain JsonDynamicItem instances even when this item is
                    // a derived type.
                    if (child is JObject childObject)
                    {
                        var childItem = new JsonDynamicItem(childObject);
                        AddChildren(childItem);
                    }
                }
            }
        }

        protected void AddChildren(JsonDynamicItem item)
        {
            // The lock makes creating the list and adding to it one step, so two threads can't
            // each create a list and lose an item.
            lock (m_itemLock)
            {
                if (m_children is null)
                {
                    m_children = new List<JsonDynamicItem>();
                }
                m_children.Add(item);
            }
        }

        #endregion Constructors

        #region Properties

        public List<JsonDynamicItem> Children
        {
            get
            {
                // A new list is built on each read, empty when there are no children, so callers
                // can change it without touching this item's own list.
                List<JsonDynamicItem> res = new List<JsonDynamicItem>();
                if (m_children is not null)
                {
                    res.AddRange(m_children);
                }
                return res;
            }
        }

        #endregion Properties

        #region Accessors

        /// <summary>
        /// Verify Validity
        /// </summary>
        public virtual bool DataIsValid()
        {
            // Base items accept any content; derived types can override this to add checks.
            return true;
        }

        /// <summary>
        /// TryGetValueByName
        /// </summary>
        public virtual bool TryGetValue(string name, out object value)
        {
            value = null;

            foreach (var field in Content)
            {
                // Each field of the JObject is enumerated as a JProperty; the first name that
                // matches, ignoring case, wins.
                var prop = (JProperty)field;
                if (prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    if (prop.Value is not null)
                    {
                        // Only scalar JValues yield a value; a matching object or array leaves
                        // value null but still returns true, and false means no property matched.
                        var o = prop.Value as JValue;
                        if (o is not null)
                        {
                            // JSON integers are read as long; those that fit in int become int, so
                            // 42 comes back as int 42 while 5000000000 stays long.
                            value = o.Value;

                            // fix value type to be castable
                            if (value is long and >= int.MinValue and <= int.MaxValue)

                                // fix long value to int where it fits
                                value = Convert.ToInt32(value);
                        }
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// TryGetValueByName
        /// </summary>
        public bool TryGetValue<T>(string name, out T value)
        {
            value = default(T);
            if (TryGetValue(name, out var rawValue))
            {
                // A direct type match is returned as is; with T of object any non-null value
                // matches.
                if (rawValue != null && rawValue is T)
                {
                    value = (T)rawValue;
                    return true;
                }
                else if (typeof(T).Equals(typeof(Guid)))
                {
                    // A Guid is parsed from a string value; a string that doesn't parse falls
                    // through and returns false.
                    if (rawValue is string strValue && Guid.TryParse(strValue, out Guid guidValue))
                    {
                        value = (T)(object)guidValue;
                        return true;
                    }
                }
                else if (rawValue is int or long && (typeof(T).Equals(typeof(long)) || typeof(T).Equals(typeof(double))))
                {
                    // Widens integers: a field 42 read as int gives 42L for long or 42.0 for
                    // double. An int target with a long beyond int range matches no case and
                    // returns false.
                    value = (T)Convert.ChangeType(rawValue, typeof(T));
                    return true;
                }
                // A found field that holds null, an object or an array still returns true with
                // default(T); a value that can't be cast or parsed to T returns false.
                return rawValue == null;
            }

            return false;
        }

        /// <summary>
        /// Get the Item MetaProxyName
        /// </summary>
        public virtual bool TryGetMetaProxyName(out string name)
        {
            // A missing or empty property moves on through MetaProxyName, then MetaProxy, then
            // Proxy; the first non-empty one is returned.
            name = Content.MetaProxyName;
            if(string.IsNullOrEmpty(name))
            {
                name = Content.MetaProxy;
                if(string.IsNullOrEmpty(name))
                {
                    name = Content.Proxy;
                }
            }
            return !string.IsNullOrEmpty(name);
        }

        /// <summary>
        /// Get the Item CDevice UID
        /// </summary>
        public bool TryGetCDeviceUID(out string uid)
        {
            // Same fallback pattern: CDevice first, then CDeviceUID.
            uid = Content.CDevice;
            if (string.IsNullOrEmpty(uid))
            {
                uid = Content.CDeviceUID;
            }
            return !string.IsNullOrEmpty(uid);
        }

        /// <summary>
        /// Get the Item ExternalKey
        /// </summary>
        public bool TryGetExternalKey(out string externalKey)
        {
            // Tries ExternalKey, then Template, then TemplateUID.
            externalKey = Content.ExternalKey;
            if (string.IsNullOrEmpty(externalKey))
            {
                externalKey = Content.Template;
                if (string.IsNullOrEmpty(externalKey))
                {
                    externalKey = Content.TemplateUID;
                }
            }
            return !string.IsNullOrEmpty(externalKey);
        }

        public override string ToString()
        {
            return Content == null ? "Content: null" : Content.ToString();
        }

        #endregion Accessors
    }
}
