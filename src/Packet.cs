using System.Collections;
using System.Collections.Specialized;
using System.Xml.Linq;

namespace Library {

    // named text entries, kept in the order they were first set
    public class Packet {
        private OrderedDictionary my_items = new OrderedDictionary();

        // set adds the entry or replaces its value
        public string this[string a_name] {
            // a name never set reads as null
            get { return (string)my_items[a_name]; }
            // replacing a value keeps the entry at its first position, so VNum stays first after
            // being set twice
            set { my_items[a_name] = value; }
        }

        // copies every entry of a_other in, replacing same names
        public void Import(Packet a_other) {
            foreach (DictionaryEntry a_item in a_other.my_items) {
                my_items[a_item.Key] = a_item.Value;
            }
        }

        // returns the entries as XML, indented when a_indent is true
        public string MarkupOut(bool a_indent) {
            XElement a_rtn = new XElement("Packet");
            foreach (DictionaryEntry a_item in my_items) {
                // XElement escapes the value, so "a & b" comes out as "a &amp; b"
                a_rtn.Add(new XElement("Item",
                    new XAttribute("Name", a_item.Key), a_item.Value));
            }
            return a_rtn.ToString(
                a_indent ? SaveOptions.None : SaveOptions.DisableFormatting
            );
        }
    }
}
