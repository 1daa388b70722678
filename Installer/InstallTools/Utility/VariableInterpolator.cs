using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace InstallTools.Utility
{
  /// <summary>
  /// Replaces the placeholders that a regex finds with the values of a variable lookup, then turns
  /// each escape sequence into the character it escapes.
  /// </summary>
  public class VariableInterpolator
  {
    private readonly Regex _variablePlaceholderRegex;
    private readonly Regex _escapeCharacterRegex;

    protected IDictionary<string, string> VariableLookup { get; private set; }

    public VariableInterpolator(Regex variablePlaceholderRegex, Regex escapeCharacterRegex, IDictionary<string, string> variableLookup)
    {
      _variablePlaceholderRegex = variablePlaceholderRegex;
      _escapeCharacterRegex = escapeCharacterRegex;
      VariableLookup = variableLookup;
    }

    public string Interpolate(string value)
    {
      // A match may start with the even run of escapes in front of the placeholder; that run is
      // kept, so the escape pass below halves it.
      var interpolated = _variablePlaceholderRegex.Replace(value, match =>
      {
        var placeholder = match.Groups["Placeholder"];
        try
        {
          return match.Value.Substring(0, placeholder.Index - match.Index) +
                 GetReplacementValue(match.Groups["VariableName"].Value);
        }
        catch (VariableInterpolationException e)
        {
          e.VariablePlaceholder = placeholder.Value;
          throw;
        }
      });
      return _escapeCharacterRegex.Replace(interpolated, match => match.Groups[1].Value);
    }

    /// <summary>
    /// The value of the variable; an unknown name throws VariableInterpolationException.
    /// </summary>
    protected virtual string GetReplacementValue(string variableName)
    {
      string value;
      if (!VariableLookup.TryGetValue(variableName, out value))
        throw new VariableInterpolationException(variableName);
      return value;
    }
  }

  public class VariableInterpolationException : Exception
  {
    public string VariableName { get; private set; }
    public string VariablePlaceholder { get; internal set; }

    public VariableInterpolationException(string variableName)
      : base(string.Format("No value for the variable '{0}'", variableName))
    {
      VariableName = variableName;
    }
  }
}
