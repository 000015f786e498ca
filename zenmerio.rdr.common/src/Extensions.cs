/*
 * Extension methods for formatting time spans, turning dates into Unix seconds, converting objects
 * to and from XML, JSON and Base64, mapping enums to and from text, and flattening exception
 * chains. ToJsonSerialized and ToJsonDeserialized both use Helper.GetJsonSerializerSettings, so
 * text written by one follows the camel-case and string-enum rules the other expects. ToSerialized
 * and ToDeserialized are a matching XML pair: the first writes UTF-8 through XmlSerializer, and
 * the second skips text before the XML declaration and returns the default value when the root
 * does not fit the type.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace zenmerio.rdr.common
{
    public static class Extensions
    {
        /// <summary>
        /// Shows at most the two largest units, starting from the first non-zero one: 1 day 2 hours
        /// 30 minutes gives "1d 2h ", and 5 minutes 0 seconds gives "5m ", so results can end in a
        /// space.
        /// </summary>
        public static string ToShortFormatString(this TimeSpan toConvert)
        {
            // Non-zero spans under one second fall through to the last branch and also give "0s".
            if (toConvert == TimeSpan.Zero)
            {
                return "0s";
            }

            string formatted;

            // Uses the Days, Hours and Minutes components rather than the Total values, so each
            // branch sees only its own unit and the one below it.
            if (toConvert.Days != 0)
            {
                formatted = toConvert.Days + "d " + (toConvert.Hours != 0 ? toConvert.Hours + "h " : string.Empty);
            }
            else if (toConvert.Hours != 0)
            {
                formatted = toConvert.Hours + "h " + (toConvert.Minutes != 0 ? toConvert.Minutes + "m " : string.Empty);
            }
            else if (toConvert.Minutes != 0)
            {
                formatted = toConvert.Minutes + "m " + (toConvert.Seconds != 0 ? toConvert.Seconds + "s" : string.Empty);
            }
            else
            {
                formatted = toConvert.Seconds + "s";
            }

            return formatted;
        }

        /// <summary>
        /// Subtracting the Unix epoch ignores the Kind of date, so a Local or Unspecified value is
        /// treated as UTC. Convert.ToInt64 rounds fractional seconds to the nearest whole second.
        /// </summary>
        public static long ToUnixTime(this DateTime date)
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return Convert.ToInt64((date - epoch).TotalSeconds);
        }

        public static string ToSerialized<TValue>(this TValue toSerialize)
        {
            using (XmlTextWriter objXmlTextWriter = new XmlTextWriter(new MemoryStream(), Encoding.UTF8))
            {
                XmlSerializer objXmlSerializer = new XmlSerializer(typeof(TValue));
                objXmlSerializer.Serialize(objXmlTextWriter, toSerialize);

                // The bytes are read back through BaseStream before the using block disposes the
                // writer and its stream.
                var memoryStream = ((MemoryStream) objXmlTextWriter.BaseStream);
                byte[] buffer = memoryStream.ToArray();
                return Encoding.UTF8.GetString(buffer);
            }
        }

        /// <summary>
        /// Text before the first "&lt;?xml" is cut off. When the declaration is missing (IndexOf
        /// gives -1) or already first (0), the string is used unchanged.
        /// </summary>
        public static TValue ToDeserialized<TValue>(this string toDeserialize)
        {
            int startindex = toDeserialize.IndexOf("<?xml", StringComparison.Ordinal);
            if (startindex > 0)
            {
                toDeserialize = toDeserialize.Substring(startindex, toDeserialize.Length - startindex);
            }

            using (XmlTextReader xmlReader =
                    new XmlTextReader(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(toDeserialize)))))
            {
                var dataObject = new XmlSerializer(typeof(TValue));
                xmlReader.WhitespaceHandling = WhitespaceHandling.All;
                // A null resolver keeps the reader from fetching external DTDs or entities named
                // in the document.
                xmlReader.XmlResolver = null;
                // CanDeserialize only checks that the root element matches TValue. A mismatch
                // returns default(TValue), which is null for reference types, while malformed
                // content further in can still throw from Deserialize.
                if (!dataObject.CanDeserialize(xmlReader))
                {
                    return default(TValue);
                }

                return (TValue) dataObject.Deserialize(xmlReader);
            }
        }

        public static string ToBase64(this string stringValue)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(stringValue));
        }

        /// <summary>
        /// Convert.FromBase64String throws FormatException on text that is not valid Base64.
        /// </summary>
        public static string FromBase64(this string stringValue)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(stringValue));
        }

        public static T ToJsonDeserialized<T>(this string toJson) where T : class
        {
            return JsonConvert.DeserializeObject<T>(toJson, Helper.GetJsonSerializerSettings);
        }

        public static string ToJsonSerialized<T>(this T toJson) where T : class
        {
            return JsonConvert.SerializeObject(toJson, Helper.GetJsonSerializerSettings);
        }

        /// <summary>
        /// Walks from the member name to its field to its Description attribute, and returns null
        /// if any step finds nothing. For example, (JobStepAction)99 has no name and gives null.
        /// The RunJobResult overload below repeats the same steps.
        /// </summary>
        public static string GetStringValue(this JobStepAction value)
        {
            Type type = value.GetType();
            string name = Enum.GetName(type, value);
            if (name == null)
            {
                return null;
            }

            FieldInfo field = type.GetField(name);
            if (field == null)
            {
                return null;
            }

            DescriptionAttribute attr =
                Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
            if (attr == null)
            {
                return null;
            }

            return attr.Description;
        }

        public static string GetStringValue(this RunJobResult value)
        {
            Type type = value.GetType();
            string name = Enum.GetName(type, value);
            if (name == null)
            {
                return null;
            }

            FieldInfo field = type.GetField(name);
            if (field == null)
            {
                return null;
            }

            DescriptionAttribute attr =
                Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;
            if (attr == null)
            {
                return null;
            }

            return attr.Description;
        }

        public static TEnum ToEnum<TEnum>(this string strEnumValue, TEnum defaultValue)
        {
            // IsDefined with a string matches member names exactly and case-sensitively. So
            // "hours" or a numeric string such as "1" returns defaultValue, and a null string
            // throws ArgumentNullException.
            if (!Enum.IsDefined(typeof(TEnum), strEnumValue))
            {
                return defaultValue;
            }

            return (TEnum) Enum.Parse(typeof(TEnum), strEnumValue);
        }

        /// <summary>
        /// Joins the messages down the inner-exception chain with " --&gt; ", so "A" wrapping "B"
        /// gives "A --&gt; B". Both branches return, so recursion does the walking, not the loop.
        /// </summary>
        public static string GetFullMessage(this Exception ex)
        {
            while (true)
            {
                if (ex.InnerException == null)
                {
                    return ex.Message;
                }
                else
                {
                    return ex.Message + " --> " + GetFullMessage(ex.InnerException);
                }
            }
        }
    }
}
