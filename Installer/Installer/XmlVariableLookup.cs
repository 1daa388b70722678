/*
 * Resolves installer variables from the attributes of a broker element's InstallGlobal child, or
 * of the element itself when that child is absent. Placeholders start with '@', and '`' is the
 * escape character. The base VariableInterpolator matches them through the two regular expressions
 * built here. The lookup dictionary is observable, so adding or removing entries is written back
 * to the XML attributes, and UpdateGlobalVariable writes to both the XML and the dictionary.
 * Several ResolveVariable overloads handle a single string, an element tree updated in place, or a
 * lazy sequence of elements.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using InstallTools.Utility;
using Installer.InstallerUtil;

namespace Installer
{
    /// <summary>
    /// Resolves variables based on the the values of the global variables located in the request element.
    /// </summary>
    public class XmlVariableLookup : VariableInterpolator
    {
        private const char DelimiterCharacter = '@';
        private const char EscapeCharacter = '`';

        /// <summary>
        /// Matches the escape character followed by a second escape character or by the delimiter,
        /// capturing the second character.
        /// </summary>
        private const string EscapeCharacterPattern = @"(?imx:                        # Case-insensitive, multiline, ignore pattern whitespace
                                                              [\{0}]	              # Escape character
                                                              ([\{0}\{1}])            # Followed by another escape character, or the variable delimiter
                                                        )";
        /// <summary>
        /// A placeholder counts only at the start of a line, after a non-escape character, or after
        /// an even run of escape characters. An odd run therefore leaves it escaped. The name is
        /// word characters, and the placeholder ends either at the end of the line or at an end
        /// delimiter.
        /// </summary>
        private const string VariablePlaceholderPattern = @"(?imx:                          # Case-insensitive, multiline, ignore pattern whitespace
                                                                (?:^			            # Start of string/line
                                                                |				            # Or
                                                                (?<=[^\{0}])			    # Non-escape char (Zero-width positive lookbehind)
                                                                |				            # Or
                                                                (?<!\{0})(\{0}\{0})+)	    # An even number of escape characters
                                                                  (?<Placeholder>[\{1}]		# Start delimiter
                                                                  (?<VariableName>[\w_]+)	# Variable name
                                                                    (				        # Either...
                                                                      (?=$)			        # end of string/line
	                                                                  |			            # Or...
	                                                                  (?:/			        # Begin end-delimiter 
	                                                                    (?:(\{0}\{0})+)?	# An optional even number of escape characters
	                                                                    [\{1}])			    # End delimiter
                                                                       )				    # End placeholder
                                                                )
                                                              )";


        /// <summary>
        /// string.Format puts '`' into {0} and '@' into {1} in both patterns, so the two characters
        /// are set only by the constants above.
        /// </summary>
        private static readonly Regex VariablePlaceholderRegex = new Regex(string.Format(VariablePlaceholderPattern, EscapeCharacter, DelimiterCharacter));
        private static readonly Regex XmlVariableLookupEscapeCharacterRegex = new Regex(string.Format(EscapeCharacterPattern, EscapeCharacter, DelimiterCharacter));

        private readonly XElement _brokerRequestElement;

        private const string GlobalPropertiesElement = "InstallGlobal";

        /// <summary>
        /// Keys are the attributes' local names, so namespace prefixes are dropped.
        /// </summary>
        private static IDictionary<string, string> CreateVariableLookupFromRequestElement(XElement requestElement)
        {
            var globalPropertiesElement = requestElement.Element(GlobalPropertiesElement) ?? requestElement;
            return globalPropertiesElement.Attributes().ToDictionary(att => att.Name.LocalName,
                                                                     att => att.Value);
        }

        /// <summary>
        /// Both the dictionary and the XML start with the same values; the CollectionChanged
        /// handler keeps them matched when the dictionary changes later.
        /// </summary>
        public XmlVariableLookup(XElement brokerRequestElement)
            : base(VariablePlaceholderRegex, XmlVariableLookupEscapeCharacterRegex, new ObservableDictionary<string, string>(CreateVariableLookupFromRequestElement(brokerRequestElement)))
        {
            _brokerRequestElement = brokerRequestElement;

            ((ObservableDictionary<string, string>) VariableLookup).CollectionChanged += VariableLookup_CollectionChanged;
        }

        /// <summary>
        /// Added entries are written back through UpdateGlobalVariable; removed entries have their
        /// attribute deleted from the same element the lookup reads from.
        /// </summary>
        private void VariableLookup_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if(e.NewItems != null)
            {
                foreach (var newItem in e.NewItems.Cast<KeyValuePair<string, string>>())
                {
                    UpdateGlobalVariable(newItem.Key, newItem.Value);
                }
            }

            // On Remove the XML attribute is deleted as well.
            if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null)
            {
                foreach (var oldItem in e.OldItems.Cast<KeyValuePair<string, string>>())
                {
                    GetGlobalLookupDictionary().Attribute(oldItem.Key)?.Remove();
                }
            }
        }

        /// <summary>
        /// A string that is exactly a variable name returns that variable's value. Otherwise the
        /// string is treated as text containing placeholders, for example "InstallDir" with
        /// InstallDir set gives its value directly.
        /// </summary>
        public string ResolveVariable(string variableNameOrValue)
        {
            if (!VariableLookup.ContainsKey(variableNameOrValue))
            {
                return Interpolate(variableNameOrValue);
            }
            return VariableLookup[variableNameOrValue];
        }

        /// <summary>
        /// Changes the element in place: first every attribute value in the tree, then the text of
        /// every element without child elements. Returns the same element.
        /// </summary>
        public XElement ResolveVariable(XElement element)
        {
            foreach (var attribute in element.DescendantsAndSelf().Attributes())
            {
                attribute.SetValue(ResolveVariable(attribute.Value));
            }
            foreach (var currentElement in element.DescendantsAndSelf().Where(node => !node.HasElements || node.NodeType == XmlNodeType.Text))
            {
                currentElement.SetValue(ResolveVariable(currentElement.Value));
            }
            return element;
        }

        /// <summary>
        /// Lazy: each element is resolved only when the sequence is enumerated.
        /// </summary>
        public IEnumerable<XElement> ResolveVariable(IEnumerable<XElement> elements)
        {
            foreach (var element in elements)
            {
                yield return ResolveVariable(element);
            }
        }

        /// <summary>
        /// Returns false and logs the placeholder and variable name when interpolation throws
        /// VariableInterpolationException; content is left unchanged in that case.
        /// </summary>
        public bool ReplacePlaceHolders(ref string content)
        {
            try
            {
                content = Interpolate(content);
            }
            catch (VariableInterpolationException e)
            {
                GlobalLog.Log(GlobalLog.LogLevel.Error, string.Format("Could not replace variable '{0}' because the property '{1}' was not found in the " +
                    "clientRequest.  Attached xmlBroker", e.VariablePlaceholder, e.VariableName), _brokerRequestElement);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The same choice as in CreateVariableLookupFromRequestElement, so reads and writes use
        /// the same element.
        /// </summary>
        private XElement GetGlobalLookupDictionary()
        {
            var globalPropertiesElement = _brokerRequestElement.Element(GlobalPropertiesElement);
            if (globalPropertiesElement != null)
            {
                return globalPropertiesElement;
            }
            return _brokerRequestElement;
        }

        /// <summary>
        /// Updates or adds the XML attribute and the dictionary entry together; the dictionary
        /// stores retVal.ToString(), so a null retVal throws.
        /// </summary>
        public void UpdateGlobalVariable(string globalVarName, object retVal)
        {
            var globalLookupDictionary = GetGlobalLookupDictionary();
            var globalVarElement = globalLookupDictionary.Attribute(globalVarName);
            if (globalVarElement != null)
            {
                globalVarElement.SetValue(retVal);
                VariableLookup[globalVarName] = retVal.ToString();
            }
            else
            {
                var xmlAttribute = new XAttribute(globalVarName, retVal);
                globalLookupDictionary.Add(xmlAttribute);
                VariableLookup.Add(globalVarName, retVal.ToString());
            }
        }
    }

}
