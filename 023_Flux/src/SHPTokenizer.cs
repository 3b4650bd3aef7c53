/*
 * Splits an SHP file into tokens separated by commas or spaces, one line at a time. Parentheses
 * are removed, '*' becomes the STAR value followed by a separator, and anything after ';' is
 * dropped. Next returns buffered tokens before reading another line, skips lines left empty, and
 * returns null at the end. Newline discards the rest of the current line, and NextN converts
 * tokens to numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux;

class SHPTokenizer : IDisposable
{
    public const int STAR = 999999, EOF = 999998;

    private List<string> mTokens;            // store tokens
    private readonly TextReader mStm;       // input stream

    public SHPTokenizer(TextReader reader)
    {
        mTokens = new List<string>();
        mStm = reader;
    }

    public void Dispose()
    {
        mStm.Dispose();
    }

    public void Newline()
    {
        // clear the token stream
        mTokens.Clear();
    }

    public string Next()
    {
        while (true)
        {
            if (mTokens.Count > 0)
            {
                return mTokens.Pop(0);
            }
            string line = mStm.ReadLine();
            if (line == null)
            {
                return null;
            }
            line = line.Replace("(", "").Replace(")", "");
            line = line.Replace("*", "999999,");
            int p = line.IndexOf(';');
            if (p != -1)    //删除注释
            {
                line = line[..p];
            }
            line = line.Replace(' ',','); 
            // For example, "*041,5,a ; x" becomes the tokens "999999", "041", "5" and "a".
            mTokens = line.Trim().Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        }
    }

    // return next number or special token
    public int NextN()
    {
        int n;
        string s = Next();
        if (s == null)
        {
            // At the end of input NextN returns EOF, which ends the shape loop.
            return EOF;
        }
        // A leading '0' means hex, so "041" is 65 and "012" is 18. Other tokens are read as
        // decimal, and a token that is not a number gives 0.
        if (s.StartsWith('0'))
        {
            n = int.Parse(s, System.Globalization.NumberStyles.HexNumber);
        }
        else
        {
            int.TryParse(s, out n);
        }
        return n;
    }
}
