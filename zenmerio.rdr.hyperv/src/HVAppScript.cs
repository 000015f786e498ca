/*
 * Defines the XML-serializable data exchanged with the app-test command of
 * HypervWrapper.RunAppScript. HVAppScript bundles a test Id, a timeout and a list of HVParam
 * name/value pairs. HVAppScriptResult is the shape the command's output is read back into,
 * carrying the result text, any error text, the elapsed time and a timestamp.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using zenmerio.rdr.common;
using Newtonsoft.Json;

namespace zenmerio.rdr.hyperv
{
    [Serializable]
    public class HVAppScript
    {
        [XmlAttribute]
        public Guid Id { get; set; }
        [XmlArray]
        public List<HVParam> Params { get; set; }
        [XmlAttribute]
        public int Timeout { get; set; }
    }

    [Serializable]
    public class HVAppScriptResult
    {
        public HVAppScriptResult()
        {
            // Date defaults to the local time at construction. When XmlSerializer fills an
            // instance, it runs this constructor and then overwrites Date if the attribute is
            // present.
            Date = DateTime.Now;
        }

        [XmlElement]
        public string Result { get; set; }
        [XmlElement]
        public string Error { get; set; }

        [XmlAttribute]
        public long ElapsedTime { get; set; }
        [XmlAttribute]
        public DateTime Date { get; set; }

        public override string ToString()
        {
            return $"-Result:{Result} -Error:{Error} -Seconds:{ElapsedTime}";
        }
    }

    [Serializable]
    public class HVParam
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to build HVParam items while
        /// reading Params.
        /// </summary>
        public HVParam()
        {

        }

        public HVParam(string name, string value)
        {
            Name = name;
            Value = value;
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

    }

}
