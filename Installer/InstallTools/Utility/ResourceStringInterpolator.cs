/*
 * Builds a name-to-text lookup from string resources and hands it to the VariableInterpolator base
 * class, together with a placeholder regex and an escape regex; the base class does the replacing.
 * The lookup is read once, in the constructor, for the current UI culture. The main resource
 * manager is read first, then each custom manager in order, and a later one replaces any equal key
 * from earlier ones. Placeholders use '#' as the delimiter and a backquote as the escape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;

namespace InstallTools.Utility
{
  /// <summary>
  /// A variable interpolator which replaces #VariableName# with its value in the string resources.
  /// </summary>
  public class ResourceStringInterpolator : VariableInterpolator
  {
    #region public const data

    public const char DelimiterCharacter = '#';
    public const char EscapeCharacter = '`';

    #endregion

    #region private const data

    /// <summary>
    /// Matches an escape character followed by a second escape character or a delimiter, capturing
    /// that second character as group 1, so both '``' and '`#' are found as escape sequences.
    /// </summary>
    private const string EscapeCharacterPattern = @"(?imx:                        # Case-insensitive, multiline, ignore pattern whitespace
                                                              [\{0}]	              # Escape character
                                                              ([\{0}\{1}])            # Followed by another escape character, or the variable delimiter
                                                        )";

    #endregion

    #region Patterns

    #region VariablePlaceholderPattern

    /// <summary>
    /// A placeholder is the delimiter, then a name of word characters, then either the end of the
    /// line or a slash followed by the delimiter; an optional even run of escapes may sit before
    /// that closing delimiter. It must start a line, follow a non-escape character, or follow an
    /// even run of escapes. So in 'a #Name/#' the name Name matches, while in 'a `#Name/#' the
    /// single backquote blocks it.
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

    #endregion

    /// <summary>
    /// Both regexes are built once by filling {0} with the escape character and {1} with the
    /// delimiter. The backslash before each placeholder in the patterns makes the inserted
    /// character literal.
    /// </summary>
    private static readonly Regex VariablePlaceholderRegex = new Regex(string.Format(VariablePlaceholderPattern, EscapeCharacter, DelimiterCharacter));

    private static readonly Regex ResourceStringInterpolatorEscapeCharacterRegex = new Regex(string.Format(EscapeCharacterPattern, EscapeCharacter, DelimiterCharacter));

    #endregion

    #region fields

    private readonly ResourceManager _mainResources;

    private readonly IEnumerable<ResourceManager> _customResources;

    #endregion

    #region Properties

    protected ResourceManager MainResources => _mainResources;

    protected IEnumerable<ResourceManager> CustomResources => _customResources;

    #endregion

    #region Constructors

    /// <summary>
    /// Runs before the base constructor, which is why it is static and takes its inputs as
    /// parameters. GetResourceSet is asked to create the set and to fall back to parent cultures,
    /// and entries whose value is not a string are dropped.
    /// </summary>
    private static IDictionary<string, string> CreateVariableLookup(ResourceManager mainResources, IEnumerable<ResourceManager> customResources)
    {
      if (mainResources == null)
        throw new ArgumentNullException("mainResources");

      var mainResourcesLookup =
        mainResources.GetResourceSet(CultureInfo.CurrentUICulture, true, true)
          .Cast<Object>()
          .Where(entry => entry is DictionaryEntry)  //Only want DictionaryEntry's
          .Cast<DictionaryEntry>()
          .Where(entry => entry.Value is string)     //Only want string values
          .ToDictionary(entry => entry.Key.ToString(), entry => (string)entry.Value); //Keys are resource names

      foreach (var resourceManager in customResources)
      {
        try
        {
          var resourceSet =
            resourceManager.GetResourceSet(CultureInfo.CurrentUICulture, true, true);

          var customResourceStringDictionary =
            resourceSet.Cast<Object>()
              .Where(entry => entry is DictionaryEntry)
              .Cast<DictionaryEntry>()
              .Where(entry => entry.Value is string)
              .ToDictionary(entry => entry.Key.ToString(), entry => (string)entry.Value);

          // Entries whose key the custom set also has are dropped, then the custom pairs are
          // added. For example, main Title='A', Product='X' plus custom Title='B' gives Title='B',
          // Product='X'.
          mainResourcesLookup =
            mainResourcesLookup.Where(pair => !customResourceStringDictionary.ContainsKey(pair.Key))
              .Union(customResourceStringDictionary)
              .ToDictionary(pair => pair.Key, pair => pair.Value);
        }
        catch (MissingManifestResourceException e)
        {
          // A custom manager whose resources cannot be found is logged and skipped, and the lookup
          // built so far is kept.
          Installer.InstallerUtil.GlobalLog.Log(Installer.InstallerUtil.GlobalLog.LogLevel.Error, e, "Could not load resource manifests for '{0}'", resourceManager.BaseName);
        }
      }

      return mainResourcesLookup;
    }
    
    /// <summary>
    /// Creates a new <c>ResourceStringInterpolator</c>
    /// </summary>
    /// <param name="mainResources">The main string resources</param>
    /// <param name="customResources">The resource managers producing resources</param>
    public ResourceStringInterpolator(ResourceManager mainResources, params ResourceManager[] customResources)
      : base(VariablePlaceholderRegex, ResourceStringInterpolatorEscapeCharacterRegex, CreateVariableLookup(mainResources, customResources))
    {
      // Kept only for derived classes, through the protected properties. The lookup is already
      // fixed, so later changes to these managers or to the UI culture are not reflected in it.
      _mainResources = mainResources;
      _customResources = customResources;
    }
    
    /// <summary>
    /// Creates a new <c>ResourceStringInterpolator</c>
    /// </summary>
    /// <param name="mainResources">The main string resources</param>
    /// <param name="customResources">The resource managers producing resources</param>
    public ResourceStringInterpolator(ResourceManager mainResources, IEnumerable<ResourceManager> customResources)
      : this(mainResources, customResources.ToArray())
    {
    }

    #endregion

    /// <summary>
    /// For a name not in the lookup, such as Missing, the result is '#Missing', with no closing
    /// '/#'. Known names are passed on to the base implementation.
    /// </summary>
    protected override string GetReplacementValue(string variableName)
    {
      // If the variable cannot be found, return the delimiter followed by the variable name.
      if (!VariableLookup.ContainsKey(variableName))
        return string.Format("{0}{1}", DelimiterCharacter, variableName);

      return base.GetReplacementValue(variableName);
    }
  }
}
