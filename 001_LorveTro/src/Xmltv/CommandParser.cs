using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using WGconsole;
using WG.common.logger;
using WG.common.timezone;

namespace Xmltv
{
  class CommandParser
  {
    // Error reporting system
    private int nIniLineNr;
    private string sIniLine;
    private int nCursorPos;
    private StringBuilder sError;

    // Read-back interface for the error message
    public string error
    {
      get
      {
        StringBuilder sbErrorMessage = new StringBuilder("");
        StringBuilder sbCurser = new StringBuilder("");
        for (int i = 0; i < nCursorPos; i++) sbCurser.Append(' ');
        sbCurser.Append('^');

        sbErrorMessage.Append(string.Format(" {0}\n", sIniLine.Replace('\t', ' ')));
        sbErrorMessage.Append(string.Format(" {0}\n", sbCurser.ToString()));
        sbErrorMessage.Append(string.Format(" {0}\n", sError.ToString()));

        return sbErrorMessage.ToString();
      }
    }

    // Constructor
    public CommandParser()
    {
      sError = new StringBuilder("");
    }

    // Check if the syntax of a particular line is ok
    public bool Parse(int nLineNr, string sLine)
    {
      nIniLineNr = nLineNr;
      sIniLine = sLine = sLine.TrimEnd();
      nCursorPos = 0;
      string sActionSpecifier = "";

      // Step 0 : check for empty string
      if (string.IsNullOrWhiteSpace(sLine)) return true;

      // Step 1 : ignore comments and starting spaces
      while (' ' == sLine[nCursorPos] || '\t' == sLine[nCursorPos]) nCursorPos++;
      if ('*' == sLine[nCursorPos]) return true;
      sLine = sLine.Substring(nCursorPos);

      // Step 2 : verify whether we have a special string, which we dont have to handle
      if (Regex.Match(sLine, @"site[\. ]").Success) return true;
      if (Regex.Match(sLine, @"urldate[\. ]").Success) return true;
      if (Regex.Match(sLine, @"url_index\.headers\s*\{").Success) return true;
      if (Regex.Match(sLine, @"index_urlshow.headers\s*\{").Success) return true;
      if (Regex.Match(sLine, @"^else\s*\(").Success) return true;

      // Step 3 : check for single string element
      Match mremain = Regex.Match(sLine, @"^(\w+)$");
      if (mremain.Success)
      {
        string sstring = mremain.Groups[1].Value;
        if ("end_scope" == sstring || "end_loop" == sstring || "end_if" == sstring || "else" == sstring) return true;
        sError.Append(string.Format(" Invalid command ({0})\n", mremain.Groups[1].Value));
        return false;
      }

      // Step 4 : check if iniline is a loop/scope
      mremain = Regex.Match(sLine, @"^(\w+)\s*\{");
      if (mremain.Success)
      {
        string sstring = mremain.Groups[1].Value;
        switch (sstring)
        {
          case "url_index":
          case "url_preload":
          case "loop":
          case "if":
          case "else":
          case "index_urlchannellogo":
          case "index_urlshow":
          case "index_urlshow_preload":
          case "index_showicon":
          case "index_urlsubdetail":
          case "urlsubdetail":
          case "detail_urlsubdetail":
          case "url_primarysearch":
          case "url_mdb_p1":
          case "url_mdb_p2":
          case "url_mdb_p3":
          case "url_mdb_p4":
          case "url_mdb_p5":
          case "url_mdb_p6":
            string moduleIdent = mremain.Groups[1].Value;
            sLine = Regex.Replace(sLine, @"^\w+\s*", "");
            nCursorPos = sIniLine.Length - sLine.Length;
            break;
          default:
            sError.Append(string.Format(" Invalid non-modifier element ({0})\n", mremain.Groups[1].Value));
            return false;
        }
      }
      else
      {
        // Step 5 : non loop/scope, then check if its a variable declaraction
        mremain = Regex.Match(sLine, @"^(\w+)\.");
        if (!mremain.Success)
        {
          sError.Append(string.Format(" No valid line found\n"));
          return false;
        }
        string sVariableName = mremain.Groups[1].Value;
        sLine = Regex.Replace(sLine, @"^\w+\.", "");
        nCursorPos = sIniLine.Length - sLine.Length;

        // Step 6 : Check if the actionSpecifier is correct
        mremain = Regex.Match(sLine, @"^(scrub|modify|range|headers|format)\s*");
        if (!mremain.Success)
        {
          mremain = Regex.Match(sLine, @"^(\w+)\s*");
          if (mremain.Success)
            sError.Append(string.Format(" Invalid actionSpecifier found ({0})\n", mremain.Groups[1].Value));
          else
            sError.Append(string.Format(" No actionSpecifier found\n"));
          return false;
        }
        sActionSpecifier = mremain.Groups[1].Value;
        sLine = Regex.Replace(sLine, @"^(scrub|modify|range|headers|format)\s*", "");
        nCursorPos = sIniLine.Length - sLine.Length;
      }

      // Step 7 : If this is the special headers command, we return true immediately, as
      // the headers syntax is not checked
      if ("headers" == sActionSpecifier) return true;

      // Step 8 : read and compare operator against the list of known operators
      mremain = Regex.Match(sLine, @"^\{\s*([^\(\|\}\s]*)\s*");
      if (!mremain.Success)
      {
        sError.Append(string.Format(" No operation found\n"));
        return false;
      }
      string sOperator = mremain.Groups[1].Value;
      switch (sOperator)
      {
        case "remove":
        case "single":
        case "addend":
        case "select":
        case "clear":
        case "multi":
        case "regex":
        case "url":
        case "cleanup":
        case "replace":
        case "calculate":
        case "substring":
        case "addstart":
        case "sort":
        case "list":
        case "set":
        case "":
          sLine = Regex.Replace(sLine, @"^\{\s*([^\(\|\}]*)\s*", ""); ;
          nCursorPos = sIniLine.Length - sLine.Length;
          break;
        default:
          sError.Append(string.Format(" Invalid operation ({0})\n", mremain.Groups[1].Value));
          return false;
      }

      // Step 9 : read all conditional parts, whilst keeping track of the brace state. The condition
      // part is finished when a | or } follows the operand, or when a ( follows the operand and is
      // resolved with a matching closing )
      string sOperand = mremain.Groups[1].Value;
      bool bparsedone = false;
      string sConditionalPart = "";
      string sScrubPart = "";
      string sRegexExpression = "";

      ConditionState eState = ConditionState.Plain;
      int i;
      for (i = 0; i < sLine.Length; i++)
      {
        switch (eState)
        {
          case ConditionState.Plain:
            if ('(' != sLine[i])
            {
              if ('|' != sLine[i] && '}' != sLine[i])
              {
                sError.Append(string.Format(" operation followed by an invalid char ({0})\n", sLine[i]));
                return false;
              }
              else bparsedone = true;
            }
            else eState = ConditionState.InCondition;
            break;

          case ConditionState.InCondition:
            if (')' == sLine[i]) bparsedone = true;
            else if ('"' == sLine[i]) eState = ConditionState.InQuotes;
            break;

          case ConditionState.InQuotes:
            if ('\\' == sLine[i]) eState = ConditionState.EscapedInCondition;
            else if ('"' == sLine[i]) eState = ConditionState.InCondition;
            break;

          case ConditionState.EscapedInCondition:
            eState = ConditionState.InQuotes;
            break;

          default:
            sError.Append(string.Format(" parsing error, invalid parsing state condition parts (bug!) ({0})\n", eState));
            return false;
        }
        if (bparsedone) break;
      }

      // Step 10 : check if we read anything at all, and remove the condition part if so
      if (sLine.Length <= i)
      {
        sError.Append(string.Format(" End of the conditions ) was not found\n"));
        return false;
      }

      // Step 10 : stor the current conditional part, and move the read buffer ahead
      if (0 < i)
      {
        sConditionalPart = sLine.Substring(1, i - 1);
        sLine = sLine.Substring(i + 1);
        nCursorPos = sIniLine.Length - sLine.Length;
      }

      // Step 11 : move read header of any spaces
      sLine = Regex.Replace(sLine, @"^\s*", "");
      nCursorPos = sIniLine.Length - sLine.Length;

      // Step 12 : handle the operators that take no scrub parts (clear, cleanup, sort)
      if ("clear" == sOperand || "cleanup" == sOperand || "sort" == sOperand)
      {
        if (!bParseScrubLine(ref sLine, true)) return false;
        return bParseEndOfLine(ref sLine, true);
      }

      // Step 13 : handle the regex special operator
      if ("regex" == sOperand)
      {
        if (string.IsNullOrEmpty(sLine) || '|' != sLine[0])
        {
          sError.Append(string.Format(" Expected a |\n"));
          return false;
        }
        sLine = sLine.Substring(1);
        nCursorPos++;

        bparsedone = bParseRegex(ref sLine, ref sRegexExpression);
        if (!bparsedone)
        {
          sError.Append(string.Format(" Expected a regex part\n"));
          return false;
        }

        if ('|' != sLine[0])
        {
          sError.Append(string.Format(" Expected a |\n"));
          return false;
        }
        sLine = sLine.Substring(1);
        nCursorPos++;

        if (string.IsNullOrEmpty(sLine) || '|' != sLine[0])
        {
          sError.Append(string.Format(" Expected a |\n"));
          return false;
        }
        sLine = sLine.Substring(1);
        nCursorPos++;

        if (!bParseScrubLine(ref sLine, true)) return false;
        return bParseEndOfLine(ref sLine, true);
      }

      // Step 14 : If the operand support regex as a read type, try to read the regex from the
      // conditional part
      Match mRegexPart = Regex.Match(sConditionalPart, @"(^|\s)type\s*\=\s*regex($|\s)");
      if (mRegexPart.Success)
      {
        bparsedone = bParseRegex(ref sLine, ref sRegexExpression);
        if (!bparsedone)
        {
          sError.Append(string.Format(" Expected a regex part\n"));
          return false;
        }
        return true;
      }

      // Step 15 : try to parse one or more scrub parts
      bool bexit;
      do
      {
        bexit = bParseScrubLine(ref sLine, false);
        if (!bexit)
        {
          bparsedone = bParseRegex(ref sLine, false);
          if (!bparsedone)
          {
            sError.Append(string.Format(" No end of the command line }} found\n"));
            nCursorPos = sIniLine.Length;
            return false;
          }
          bparsedone = bParseScrubLine(ref sLine, ref sScrubPart);
          if (!bparsedone)
          {
            sError.Append(string.Format(" Expected a scrub part\n"));
            return false;
          }
        }
      } while (!bexit);

      // Step 16 : Try to parse either the end of a command or the start of a comment
      return bParseEndOfLine(ref sLine, true);
    }

    // Helper functions for the parser
    private bool bParseScrubLine(ref string sLine, bool bShowError)
    {
      // Check for the end of the command line } and move the read buffer past it
      int i = 0;
      if (string.IsNullOrEmpty(sLine) || '}' != sLine[i])
      {
        if (bShowError) sError.Append(string.Format(" Expected end of the command line }}\n"));
        return            false;
      }
      sLine = sLine.Substring(1);
      nCursorPos = sIniLine.Length - sLine.Length;
      return              true;
    }

    private bool bParseRegex(ref string sLine, bool bShowError)
    {
      // Check whether the rest of the line still holds the end of the command }
      if (string.IsNullOrEmpty(sLine) || !sLine.Contains("}"))
      {
        if (bShowError) sError.Append(string.Format(" No end of the command line }} found\n"));
        return false;
      }
      return true;
    }

    private bool bParseEndOfLine(ref string sLine, bool bShowError)
    {
      // Check if we can find a match for the end of a scrub line, either we found a comment symbol
      // or we found something else, which will be noted down as faulty input
      int i = 0;
      if (!string.IsNullOrEmpty(sLine))
      {
        for (; i < sLine.Length; i++)
        {
          if ('*' == sLine[i])
          {
            nCursorPos += sLine.Length;
            sLine = "";
            return true;
          }
          else if (' ' != sLine[i] && '\t' != sLine[i])
          {
            if (bShowError) sError.Append(string.Format(" Only start of comment * can be after a command line }}\n"));
            return false;
          }
        }
      }
      return         true;
    }

    private bool bParseScrubLine(ref string sLine, ref string sScrubPart)
    {
      // Function tries to find the end of a scrub part, which is either | or }
      int i = 0;
      bool bparsedone = false;
      sScrubPart = "";
      ScrubState eState = ScrubState.Start;
      for (i = 0; i < sLine.Length; i++)
      {
        switch (eState)
        {
          case ScrubState.Start:
            if ('|' != sLine[i])
            {
              Log.LogLine(Log.Lvl.FATAL, string.Format(" A scrub string should alway start with a leading separator |"), true, Log.OutputType.Both);
              return false;
            }
            else eState = ScrubState.Body;
            break;

          case ScrubState.Body:
            if ('\\' == sLine[i]) eState = ScrubState.Escaped;
            else if ('|' == sLine[i] || '}' == sLine[i]) bparsedone = true;
            break;

          case ScrubState.Escaped:
            eState = ScrubState.Body;
            break;

          default:
            Log.LogLine(Log.Lvl.FATAL, string.Format(" parsing error, invalid parsing state scrub part (bug!) ({0})", eState), true, Log.OutputType.Both);
            return false;
        }
        if (bparsedone)
        {
          sScrubPart = sLine.Substring(1, i - 1);
          sLine = sLine.Substring(i);
          nCursorPos = sIniLine.Length - sLine.Length;
          break;
        }
      }
      if (!bparsedone)
      {
        Log.LogLine(Log.Lvl.FATAL, string.Format(" No end of scrub part found ( | or }} )"), true, Log.OutputType.Both);
        return false;
      }
      return bparsedone;
    }

    private bool bParseRegex(ref string sLine, ref string sRegexExpression)
    {
      // Function tries to find the end of a regex part, which is either | or }
      int i;
      bool bparsedone = false;
      bool bunqoutedexp = true;
      RegexState eState = RegexState.Start;
      for (i = 0; i < sLine.Length; i++)
      {
        switch (eState)
        {
          case RegexState.Start:
            if ('|' != sLine[i])
            {
              Log.LogLine(Log.Lvl.FATAL, string.Format(" A regex part should alway start with a leading separator |"), true, Log.OutputType.Both);
              return false;
            }
            else eState = RegexState.Opening;
            break;

          case RegexState.Opening:
            if ('"' == sLine[i]) eState = RegexState.Body;
            else if ('|' == sLine[i] || '}' == sLine[i]) bparsedone = true;
            else
            {
              bunqoutedexp = false;
              eState = RegexState.Body; ;
            }
            break;

          case RegexState.Body:
            if ('\\' == sLine[i])
              if (bunqoutedexp)
              {
                eState = RegexState.Escaped;
              }
              else
              {
                sError.Append(string.Format(" A backslash is seen inside an unquoted regex expr.\n"));
                sLine = sLine.Substring(i);
                nCursorPos = sIniLine.Length - sLine.Length;
                return false;
              }
            else if ('"' == sLine[i])
            {
              if (bunqoutedexp)
              {
                eState = RegexState.Opening;
              }
              else
              {
                sError.Append(string.Format(" A double quote is seen inside an unquoted regex expr.\n"));
                sLine = sLine.Substring(i);
                nCursorPos = sIniLine.Length - sLine.Length;
                return false;
              }
            }
            else if ('|' == sLine[i])
            {
              if (!bunqoutedexp)
                bparsedone = true;
              else
                continue;
            }
            else if ('}' == sLine[i])
            {
              if (!bunqoutedexp)
                bparsedone = true;
            }
            break;

          case RegexState.Escaped:
            if ('|' == sLine[i])
            {
              Log.LogLine(Log.Lvl.WARN, string.Format(" New syntax doesn't need a normal regex | be escaped (unless you want the real | in the regex) [line {0}]", nIniLineNr), true, Log.OutputType.Both);
            }
            eState = RegexState.Body;
            break;

          default:
            sError.Append(string.Format(" parsing error, invalid parsing state regex part (bug!) ({0})\n", eState));
            return false;
        }
        if (bparsedone)
        {
          sRegexExpression = sLine.Substring(1, i - 1);
          sLine = sLine.Substring(i);
          nCursorPos = sIniLine.Length - sLine.Length;
          break;
        }
      }
      return bparsedone;
    }

    // Subclasses
    private enum ConditionState
    {
      Plain, InCondition, InQuotes, EscapedInCondition
    }

    private enum ScrubState
    {
      Start, Body, Escaped
    }

    private enum RegexState
    {
      Start, Opening, Body, Escaped
    }
  }
}
