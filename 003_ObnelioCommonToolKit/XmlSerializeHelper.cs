/*
 * Converts objects and JSON text to XML, and reads typed objects, arrays and case-insensitive
 * string dictionaries back out of XML. String overloads load an XmlDocument with no resolver and
 * pass its document element to the element overloads. The string entry points return an empty or
 * default result on failure unless isThrowException is true.
 */
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System;

namespace Obnelio.Common.ToolKit
{
    /// <summary>
    /// XML序列化模块
    /// </summary>
    public static class XmlSerializeHelper
    {
        #region JSON转XML

        /// <summary>
        /// 序列化源为XML
        /// </summary>
        public static XElement TrySerialize(object source, JsonSerializerSettings settings = null, bool isThrowException = false)
        {
            return JsonToXml(JsonHelper.TrySerialize(source, settings, isThrowException), isThrowException);
        }
        /// <summary>
        /// JSON转XML
        /// </summary>
        /// <param name="json"></param>
        /// <param name="isThrowException">是否抛出异常</param>
        public static XElement JsonToXml(string json, bool isThrowException = false)
        {
            var rootName = "root";

            bool isJObject = false;
            try
            {
                // Parsing only picks the path: any JSON value counts, even a bare number or string
                // literal, while null or malformed text throws, is caught, and leads to the
                // fallback below.
                isJObject = JToken.Parse(json) != null;
            }
            catch { }
            if (isJObject)
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                // The framework reader maps JSON onto XML under an element named root with type
                // attributes, so {"a":1} becomes root of type object holding element a of type
                // number with value 1; errors here sit outside any try and propagate.
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json), XmlDictionaryReaderQuotas.Max))
                {
                    var xmlElement = XElement.Load(reader);
                    xmlDocument.LoadXml(xmlElement.ToString());
                }
                return XElement.Parse(xmlDocument.InnerXml);
            }

            // Fallback: the raw text becomes the element value, and since json is a string the
            // type attribute is either null or string.
            XElement root = new XElement(rootName);
            if (json != null) root.SetValue(json);
            if (json == null)
                root.SetAttributeValue("type", "null");
            else
                root.SetAttributeValue("type", json.GetType().Name.ToLower());
            return root;
        }
        #endregion

        #region XML转对象
        /// <summary>
        /// 从xml反序列化数组，默认忽略异常
        /// </summary>
        /// <param name="isThrowException">是否抛出异常</param>
        public static IEnumerable<T> DeserializeArray<T>(string xmlString, bool isThrowException = false) where T : class
        {

            try
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(xmlString);
                // ToList makes the lazy iterator run inside this try, so deserialization errors
                // reach this catch instead of surfacing later at the caller.
                if (xmlDocument.DocumentElement != null)
                    return DeserializeArray<T>(xmlDocument.DocumentElement).ToList();
            }
            catch
            {
                if (isThrowException)
                    throw;
            }
            
            return new List<T>();
        }

        /// <summary>
        /// 从xml元素反序列化数组
        /// </summary>
        public static IEnumerable<T> DeserializeArray<T>(XmlElement xmlElement) where T : class
        {
            // As an iterator, nothing here runs until enumeration, and the reader is disposed when
            // enumeration ends.
            var xmlSerialiser = new XmlSerializer(typeof(T));
            using (var reader = new XmlNodeReader(xmlElement))
            {
                reader.MoveToContent();
                // Steps past the wrapper's start tag; each child element is then read as one T,
                // and Deserialize moves the reader past it, so the loop stops at the wrapper's end
                // tag.
                reader.ReadStartElement();
                while (reader.IsStartElement())
                {
                    var obj = (T)xmlSerialiser.Deserialize(reader);
                    yield return obj;
                }
            }
        }

        /// <summary>
        /// 从xml反序列化为字典，默认忽略异常
        /// </summary>
        /// <param name="isThrowException">是否抛出异常</param>
        public static IDictionary<string, string> DictionaryFromXml(string xmlString, bool isThrowException = false)
        {
            IDictionary<string, string> dict = new Dictionary<string,string>();
            try
            {
                var xElem = XElement.Parse(xmlString);
                if (xElem != null && !xElem.IsEmpty)
                {
                    // Only direct children count: the key is the element name and the value is its
                    // concatenated text, with keys compared ignoring case, so names that repeat or
                    // differ only by case throw here and end as an empty dictionary unless
                    // rethrown.
                    var dictTmp = xElem.Elements().Select(e => new KeyValuePair<string, string>(e.Name.ToString(), e.Value)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.InvariantCultureIgnoreCase);
                    if (dictTmp != null && dictTmp.Any())
                        dict = dictTmp;
                }
            }
            catch
            {
                if (isThrowException)
                    throw;
            }
            return dict;
        }

        /// <summary>
        /// 从xml反序列化，默认忽略异常
        /// </summary>
        /// <param name="isThrowException">是否抛出异常</param>
        public static T DeserializeObject<T>(string xmlString, bool isThrowException = false)
        {
            try
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(xmlString);
                if (xmlDocument.DocumentElement != null)
                    return DeserializeObject<T>(xmlDocument.DocumentElement, isThrowException);
            }
            catch
            {
                if (isThrowException)
                    throw;
            }
            return default(T);
        }

        /// <summary>
        /// 从xml元素反序列化，默认忽略异常
        /// </summary>
        /// <param name="isThrowException">是否抛出异常</param>
        public static T DeserializeObject<T>(XmlElement xmlElement, bool isThrowException = false)
        {
            try
            {
                // XmlSerializer requires the element to match T's root name; a mismatch throws
                // and, unless rethrown, yields default(T), for example null for a class or 0 for
                // int.
                var xmlSerialiser = new XmlSerializer(typeof(T));
                using (var reader = new XmlNodeReader(xmlElement))
                {
                    var obj = (T)xmlSerialiser.Deserialize(reader);
                    if (obj != null)
                        return obj;
                }
            }
            catch
            {
                if (isThrowException)
                    throw;
            }
            return default(T);
        }
        #endregion
    }

}
