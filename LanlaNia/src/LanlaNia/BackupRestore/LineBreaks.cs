/*
 * Maps each line-break form to its text and rewrites CR, LF, CRLF, LS and PS breaks in a string to
 * one form.
 */
using System;
using System.Text;

namespace LanlaNia.BackupRestore {

  /// <summary>
  /// CRLF is 0 because it has two characters; other members hold their character code.
  /// </summary>
  public enum LineBreakForm {
    CR= '\r',
    LF= '\n',
    LS= '\u2028',
    PS= '\u2029',
    CRLF= 0
  }

  public static class LineBreaks {

    public static string GetLineBreak(LineBreakForm lineBreakForm) {
      if(lineBreakForm== LineBreakForm.CRLF)
        return "\r\n";

      return ((char)lineBreakForm).ToString();
    }

    static readonly char[] lineBreakChars= new char[] { '\r', '\n', '\u2028', '\u2029' };

    /// <summary>
    /// Determines if the specified char is a line break.
    /// </summary>
    public static bool IsEOL(char c) {
      return c==lineBreakChars[0] || c==lineBreakChars[1] || c==lineBreakChars[2] || c==lineBreakChars[3];
    }

    public static char[] GetLineBreakChars() {
      // Returns the shared array, not a copy.
      return lineBreakChars;
    }

    /// <summary>	
    /// Normalizes the specified line breaks.
    /// </summary>
    public static string Normalize(string s, LineBreakForm lineBreakForm= LineBreakForm.CRLF) {
      if(!string.IsNullOrEmpty(s)) {
        // NOTE: lineBreakForm can be missing and have the form of CRLF
        char normalForm= (char)lineBreakForm;
        int copyIndex= 0;
        int endIndex;
        int length= s.Length-1;
        string br= GetLineBreak(lineBreakForm);
        StringBuilder sb= null;

        int i= 0;
        while((i= s.IndexOfAny(lineBreakChars, i))>= 0) {
          char ch= s[endIndex= i];
          // A CRLF pair becomes code 0 and is consumed as one break, matching normalForm only when
          // the target is CRLF.
          if(ch=='\r' && i<length && s[i+1]=='\n') {
            ch= (char)0;
            i++;
          }

          // Breaks already in the target form stay; the builder exists only after a change, so
          // unchanged input returns s itself, e.g. "a\rb" to LF gives "a\nb".
          if(ch!=normalForm) {
            sb= (sb??new StringBuilder()).Append(s, copyIndex, endIndex-copyIndex).Append(br);
            copyIndex= i+1;
          }

          i++;
        }

        if(sb!=null)
          return sb.Append(s, copyIndex, (length+1)-copyIndex).ToString();
      }
      return s;
    }
  }
}
