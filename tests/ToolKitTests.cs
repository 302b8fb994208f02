/*
 * Tests XmlSerializeHelper's conversions between objects, JSON, XML and dictionaries, and
 * WebCacheHelper.FromCache with and without an HTTP request. The cache test runs the same key "t2"
 * before and after WebRequest.Begin, which sets HttpContext.Current, and it clears that context in
 * a finally block so no request is left for other code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;
using Obnelio.Common.ToolKit;
using Xunit;

namespace Obnelio.Tests
{
    /// <summary>A web request as ASP.NET sets it up: the application's folder (with its Web.config) and HttpContext.Current.</summary>
    public static class WebRequest
    {
        public static void Begin()
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".:!MonoAspNetHostedApp!:.", "yes");
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
        }
    }

    public class ToolKitTests
    {
        [Fact]
        public void T1_ObjectToXmlAndBack()
        {
            // An anonymous object becomes an element named root with one child element per
            // property.
            var xml = XmlSerializeHelper.TrySerialize(new { Id = 7, Name = "seven" });
            Assert.Equal("root", xml.Name.LocalName);
            Assert.Equal("7", xml.Element("Id").Value);
            Assert.Equal("seven", xml.Element("Name").Value);
            // Input that is not JSON comes back as an element holding the raw text, with type
            // "string".
            var text = XmlSerializeHelper.JsonToXml("not json");
            Assert.Equal("not json", text.Value);
            Assert.Equal("string", text.Attribute("type").Value);

            var item = XmlSerializeHelper.DeserializeObject<Person>("<Person><Id>3</Id><Name>three</Name></Person>");
            Assert.Equal(3, item.Id);
            Assert.Equal("three", item.Name);
            var items = XmlSerializeHelper.DeserializeArray<Person>("<ArrayOfPerson><Person><Id>1</Id></Person><Person><Id>2</Id></Person></ArrayOfPerson>").ToList();
            Assert.Equal(new[] { 1L, 2L }, items.Select(i => i.Id));
            // The element b is found under key "B", so lookups here do not depend on the element
            // name's case.
            var dict = XmlSerializeHelper.DictionaryFromXml("<r><A>1</A><b>2</b></r>");
            Assert.Equal("2", dict["B"]);
        }

        [Fact]
        public void T1_BadXmlGivesEmptyOrThrows()
        {
            // By default bad input gives null or an empty result, and passing true makes the same
            // input throw.
            Assert.Null(XmlSerializeHelper.DeserializeObject<Person>("<Person>"));
            Assert.Empty(XmlSerializeHelper.DeserializeArray<Person>("<"));
            Assert.Empty(XmlSerializeHelper.DictionaryFromXml("<"));
            Assert.Throws<XmlException>(() => XmlSerializeHelper.DeserializeObject<Person>("<Person>", true));
            Assert.Throws<XmlException>(() => XmlSerializeHelper.DeserializeArray<Person>("<", true));
            // Id "three" is not a number, so the default call gives an empty sequence and the
            // throwing call raises InvalidOperationException.
            Assert.Empty(XmlSerializeHelper.DeserializeArray<Person>("<ArrayOfPerson><Person><Id>three</Id></Person></ArrayOfPerson>"));
            Assert.Throws<InvalidOperationException>(() => XmlSerializeHelper.DeserializeArray<Person>("<ArrayOfPerson><Person><Id>three</Id></Person></ArrayOfPerson>", true));
            Assert.Throws<XmlException>(() => XmlSerializeHelper.DictionaryFromXml("<", true));
            Assert.Equal("null", (string)XmlSerializeHelper.JsonToXml(null).Attribute("type"));
        }

        [Fact]
        public void T2_WebCacheInsideAndOutsideRequest()
        {
            int calls = 0;
            Func<int> func = () => ++calls;
            HttpContext.Current = null;
            // With no HttpContext nothing is cached, so func runs on every call.
            Assert.Equal(1, WebCacheHelper.FromCache(null, func, "t2"));
            Assert.Equal(2, WebCacheHelper.FromCache(null, func, "t2"));

            WebRequest.Begin();
            try
            {
                // Inside a request the first call stores 3 and the second returns it without
                // calling func.
                Assert.Equal(3, WebCacheHelper.FromCache(null, func, "t2"));
                Assert.Equal(3, WebCacheHelper.FromCache(null, func, "t2"));
                // isResetCache makes func run again, and its new value 4 is what later calls get.
                Assert.Equal(4, WebCacheHelper.FromCache(null, func, "t2", isResetCache: true));
                Assert.Equal(4, WebCacheHelper.FromCache(null, func, "t2"));
                // The stored 4 is not returned here: this call gets 100 from its own func.
                Assert.Equal(100, WebCacheHelper.FromCache(null, () => 100, "t2"));
                Assert.Null(WebCacheHelper.FromCache<string>(null, () => null));
            }
            finally
            {
                HttpContext.Current = null;
            }
        }
    }
}
