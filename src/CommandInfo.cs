/*
 * Defines the XML form of a command record that Commands writes and reads. A command element holds
 * child elements for name, creation-time text, source, target, parameter and result code, plus a
 * flat run of name/value parameter elements. The creation text is parsed on each read into a
 * DateTime, which is used to pick the newest command.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CommandUtils
{
    [XmlType(TypeName = "command")]
    public class CommandInfo
    {
        /// <summary>
        /// 命令名称
        /// </summary>
        [XmlElement("name")]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        ///创建时间
        /// </summary>
        [XmlElement("created")]
        public string CreatedStr
        {
            get;
            set;
        }

        /// <summary>
        ///创建时间
        /// </summary>
        [XmlIgnore]
        public DateTime Created
        {
            // Parses CreatedStr with the current culture on each read. A null, empty or unparsable
            // value yields DateTime.MinValue, so such a command counts as older than any command
            // with a readable time.
            get
            {
                DateTime createTime;
                if(!DateTime.TryParse(CreatedStr, out createTime))
                {
                    createTime = DateTime.MinValue;
                }
                return createTime;
            }
        }

        /// <summary>
        ///命令的来源
        /// </summary>
        [XmlElement("source")]
        public string Source
        {
            get;
            set;
        }

        /// <summary>
        ///命令的目标接收者
        /// </summary>
        [XmlElement("target")]
        public string Target
        {
            get;
            set;
        }

        /// <summary>
        ///命令的参数
        /// </summary>
        [XmlElement("parameter")]
        public string Parameter
        {
            get;
            set;
        }

        /// <summary>
        ///命令的结果码
        /// </summary>
        [XmlElement("resultcode")]
        public string ResultCode
        {
            get;
            set;
        }

        /// <summary>
        /// Because XmlElement is placed on a list, each Parameter is written as its own sibling
        /// element named parameters, with no wrapping list element.
        /// </summary>
        [XmlElement("parameters")]
        public List<Parameter> Parameters
        {
            get;
            set;
        }
    }

    /// <summary>
    /// This root name applies only when a Parameter is serialized on its own; inside CommandInfo
    /// the list property sets the element name.
    /// </summary>
    [XmlRoot("Parameters")]
    public class Parameter
    {
        [XmlAttribute("Name")]
        public string Name
        {
            get;
            set;
        }

        [XmlAttribute("Value")]
        public string Value
        {
            get;
            set;
        }
    }
}
