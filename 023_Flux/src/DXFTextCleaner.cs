/*
 * Converts raw DXF text and MTEXT strings to plain display text in a single left-to-right pass.
 * DoClean walks the input with the shared cursor mn and hands backslash codes to ProcessSlash and
 * percent codes to ProcessPercent. Both helpers move mn past whatever they consume and append
 * their result to mSB. Stacked text comes out as '|'-separated pieces, which E2Text.GetMTexts
 * splits apart later, and paragraph breaks come out as '\n'.
 */
using System;
using System.Globalization;
using System.Text;
using static System.String;

namespace Flux;

class DXFTextCleaner
{
    private readonly string mTxt;
    /// <summary>
    /// Read cursor into mTxt. DoClean advances it before dispatching, so the helpers see mn
    /// pointing at the character just after the trigger.
    /// </summary>
    private int mn;
    private int mLen;
    private readonly StringBuilder mSB = new StringBuilder();

    private DXFTextCleaner(string s)
    {
        mLen = (mTxt = s).Length;
    }

    /// <summary>
    /// Each call builds a fresh instance, because the cursor and the builder can only be used once.
    /// </summary>
    public static string Clean(string input) => new DXFTextCleaner(input).DoClean();

    private string DoClean()
    {
        while (mn < mLen)
        {
            var ch = mTxt[mn++];
            switch (ch)
            {
                case '\\':
                    ProcessSlash();
                    break;
                case '{' or '}':
                    // A brace equal to the last output character is dropped, so "{{" or "}}"
                    // collapses to a single brace.
                    if (mSB.Length == 0 || mSB[mSB.Length - 1] != ch)
                    {
                        mSB.Append(ch);
                    }
                    break;
                case '%':
                    ProcessPercent();
                    break;
                default:
                    // Full-width forms U+FF01..U+FF5E are shifted down to ASCII U+0021..U+007E, so
                    // '＝' becomes '='.
                    if (ch is >= '！' and <= '～')
                    {
                        ch = (char)(ch - '！' + '!');
                    }
                    mSB.Append(ch);
                    break;
            }
        }
        var light = mSB.ToString();
        // An output of exactly "<>" yields null, so callers must cope with a null text.
        if (light == "<>")
        {
            return null;
        }
        // Outer braces are removed only when the source opened with a formatting group. For
        // example, "{\fArial;Hi}" becomes "{Hi}" once the font code is skipped, and then "Hi".
        if (light.StartsWith("{") && light.EndsWith("}") && mTxt.StartsWith("{\\"))
        {
            light = light[1..^1];
        }
        return light;
    }

    void ProcessPercent()
    {
        //%%d 度
        //%%p 正负号
        //%%c 直径符号
        //%%% % 符号，

        if (mLen >= mn + 2 && mTxt[mn] == '%')
        {
            // This needs a second '%' and a code letter after the first. The codes 'o' and 'u' are
            // consumed but add nothing. Anything else, such as "%%x", emits one '%' and leaves mn
            // where it is, so the second '%' is examined again and the result stays "%%x".
            var c = Char.ToLower(mTxt[mn+1]);
            if ("doupc%".Contains(c))
            {
                switch (c)
                {
                    case 'd':
                        mSB.Append('°');
                        break;
                    case 'p':
                        mSB.Append('±');
                        break;
                    case 'c':
                        mSB.Append('∅');
                        break;
                    case '%':
                        mSB.Append('%');
                        break;
                }
                // Skips the second '%' and the code letter.
                mn += 2;
                return;
            }
        }
        mSB.Append('%');
    }

    /* MTEXT Formatting Codes
        \O  Toggle overline ON or OFF.
        \U  Toggle underline ON or OFF.
        \L  Toggle underscore ON or OFF.
        \K  Toggle strikethrough ON or OFF.
        \W  Set width.
        \Q  Set slant.
        \H  Set height.
        \S  Enables stacking of texts
        \F  Set TrueType font and shape file.
        \C  Set color.
        \T  Adjust character spacing.
        \A  Align text.
        \P  Carriage-return character (new paragraph).
        \X  Break character (wrap text).
    */
    void ProcessSlash()
    {
        // A backslash at the very end of the input is dropped.
        if (mn >= mLen)
        {
            return;
        }
        else
        {
            // Codes are case-insensitive.
            var ch = Char.ToLower(mTxt[mn]);
            switch (ch)
            {
                // These toggles carry no argument, so only the letter is skipped.
                case 'l' or 'o':
                    mn++;
                    break;
                case '~':
                    mSB.Append(' ');
                    mn++;
                    break;
                case 'p':
                    mSB.Append('\n');
                    mn++;
                    break;
                case '\\':
                    mSB.Append('\\');
                    mn++;
                    break;
                default:
                    // These codes run to the next ';', and everything up to and including it is
                    // skipped. For stacking, the text between the letter and ';' is kept behind a
                    // leading '|', and "^ " also becomes '|': "\S1^ 2;" gives "|1|2". If no ';'
                    // follows, the letter falls through and is treated as an ordinary character.
                    if (mLen >= mn + 1 && "cafhstqw".Contains(ch))
                    {
                        var v = mTxt.IndexOf(';', mn);
                        if (v != -1)
                        {
                            if (ch == 's')
                            {
                                string ss = mTxt.Substring(mn + 1, v - mn - 1).Replace("^ ", "|");
                                mSB.Append('|').Append(ss);
                            }
                            mn = v + 1;
                            break;
                        }
                    }
                    // "\U+" is followed by four hex digits that are decoded to one character, so
                    // "\U+00B0" gives '°'. Digits that do not parse give '?'. Six characters are
                    // consumed.
                    if (mLen >= mn + 6 && ch == 'u' && mTxt[mn + 1] == '+')
                    {
                        if (int.TryParse(mTxt.Substring(mn + 2, 4), NumberStyles.HexNumber, null, out int i))
                        {
                            mSB.Append((char)i);
                        }
                        else
                        {
                            mSB.Append('?');
                        }
                        mn += 6;
                        break;
                    }
                    // "\M+" is replaced by a single '?', and seven characters are consumed.
                    if (mLen >= mn + 6 && ch == 'm' && mTxt[mn + 1] == '+')
                    {
                        mSB.Append('?');
                        mn += 7;
                        break;
                    }
                    // Any other escaped character is kept in lower case without its backslash, so
                    // "\K" gives "k".
                    mSB.Append(ch);
                    mn++;
                    break;
            }
        }
    }
}
