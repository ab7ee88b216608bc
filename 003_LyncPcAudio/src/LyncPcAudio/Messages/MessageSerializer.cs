/*
 * Converts message objects to and from XML strings with XmlSerializer. Deserialization failures
 * are logged with the offending text and then rethrown to the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using log4net;

namespace LyncPcAudio.Messages
{
    public class MessageSerializer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string SerializeMessage<T>(T obj)
        {
            var ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer from writing
            // the default xsi and xsd namespace declarations on the root element.
            ns.Add(string.Empty, string.Empty);

            // Uses the runtime type rather than T, so an object passed through a base-typed
            // variable is written with all of its own members.
            var serializer = new XmlSerializer(obj.GetType());
            using (var w = new Utf8StringWriter())
            {
                serializer.Serialize(w, obj, ns);
                return w.ToString();
            }
        }

        public static T DeserializeMessage<T>(string msgStr)
        {
            if (string.IsNullOrEmpty(msgStr))
            {
                throw new ArgumentNullException("msgStr");
            }

            try
            {
                var serializer = new XmlSerializer(typeof(T));
                using (var reader = new StringReader(msgStr))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
            catch(Exception e)
            {
                log.Warn(string.Format("Failed to deserialize '{0}'", msgStr), e);
                throw;
            }
        }
    }
}
