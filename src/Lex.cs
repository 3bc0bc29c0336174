/*
 * Tokenizer: a single case-insensitive regex splits the whole source when the object is built, and
 * GetToken walks the matches, skipping whitespace and comments. The current token stays in token
 * as (type, text, zero-based line). Lines are counted from the newlines in every match, skipped
 * ones included, so the count stays right across comments, and errors report line+1. Hex and
 * binary literals become decimal val tokens, identifiers are lowercased and some operator
 * spellings are normalised, so the parser sees one form of each.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;

namespace basick
{
    public enum LexRet
    {
        EOF = 0, ws, bin, hex, val, valstr, idstr, label, id, op, err
    }

    internal class Lex
    {
        private const string reg =
            @"(?<ws>\/\*[\s\S]*?\*\/|\/\/[^\n]*|\s+)" +
            @"|(?<unterminated>\/\*)" +
            @"|(?<bin>0b[01]+)" +
            @"|(?<hex>0x[0-9a-f]+)" +
            @"|(?<val>(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:e[+-]?[0-9]+)?)" +
            @"|(?<valstr>""[^""]*"")" +
            @"|(?<idstr>[_a-z][_a-z0-9]*)\$" +
            @"|(?<label>[_a-z][_a-z0-9]*)\:" +
            @"|(?<id>[_a-z][_a-z0-9]*)" +
            @"|(?<op>&&|\|\||\+\+|--|\+=|-=|\*=|\/=|%=|\*\*|<=|>=|<>|!=|<<|>>|==|[-+*\/%<>=()\[\];,{}&|^~])" +
            @"|(?<err>.)";

        private static readonly Regex re = new Regex(reg,
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // the group names and their token type, in the order of the alternation
        private static readonly (string, LexRet)[] groups = {
            ("ws", LexRet.ws), ("unterminated", LexRet.err), ("bin", LexRet.bin), ("hex", LexRet.hex),
            ("val", LexRet.val), ("valstr", LexRet.valstr), ("idstr", LexRet.idstr), ("label", LexRet.label),
            ("id", LexRet.id), ("op", LexRet.op), ("err", LexRet.err)
        };

        private MatchCollection match;
        private int matchptr;
        private int linecount;
        public int prevLine;
        /// <summary>
        /// Current lookahead token.
        /// </summary>
        public (LexRet, string, int) token;

        public Lex(string prg)
        {
            match = re.Matches(prg);
            matchptr = 0;
            linecount = 0;
            prevLine = 0;
            token = (LexRet.EOF, "", 0);
            // Loads the first real token, so token holds the current token from construction
            // onward.
            GetToken();
        }

        public (LexRet, string, int) GetToken()
        {
            prevLine = token.Item3;   // for better error messages
            for (;;)
            {
                if (matchptr >= match.Count)
                {
                    token = (LexRet.EOF, "", linecount);
                    return token;
                }
                Match m = match[matchptr++];
                int lineno = linecount;
                // assign first, so lineno ends up where the token starts
                foreach (char c in m.Value)
                    if (c == '\n') linecount++;

                for (int i = 0; i < groups.Length; i++)
                {
                    if (!m.Groups[groups[i].Item1].Success) continue;
                    string g = groups[i].Item1, v = m.Value;

                    // The break leaves only the group loop, so the outer loop moves on to the next
                    // match.
                    if (g == "ws") break;     // pick up the next token
                    if (g == "unterminated") throw new BasickException(lineno + 1, "Unterminated comment");
                    if (g == "err")
                    {
                        // A lone quote ends up in err because valstr needs a closing quote.
                        if (v == "\"") throw new BasickException(lineno + 1, "Unterminated string");
                        throw new BasickException(lineno + 1, "Unexpected character '" + v + "'");
                    }

                    switch (groups[i].Item2)
                    {
                        case LexRet.hex:
                            // Convert.ToInt64 with base 16 accepts the leading "0x", so 0x1F
                            // becomes the val "31"; the binary case strips "0b" first, so 0b101
                            // becomes "5".
                            try { token = (LexRet.val, Convert.ToInt64(v, 16).ToString(CultureInfo.InvariantCulture), lineno); }
                            catch (OverflowException) { throw new BasickException(lineno + 1, "Number too large " + v); }
                            break;
                        case LexRet.bin:
                            try { token = (LexRet.val, Convert.ToInt64(v.Substring(2), 2).ToString(CultureInfo.InvariantCulture), lineno); }
                            catch (OverflowException) { throw new BasickException(lineno + 1, "Number too large " + v); }
                            break;
                        case LexRet.idstr:
                            // The group value excludes the "$", which is appended again, so "A$"
                            // becomes "a$".
                            token = (LexRet.idstr, (m.Groups["idstr"].Value + "$").ToLowerInvariant(), lineno);
                            break;
                        case LexRet.label:
                            // The colon stays in the text: "Loop:" becomes "loop:".
                            token = (LexRet.label, v.ToLowerInvariant(), lineno);
                            break;
                        case LexRet.id:
                            token = (LexRet.id, v.ToLowerInvariant(), lineno);
                            break;
                        case LexRet.op:
                            // Brackets become parentheses and && and || become the words and and
                            // or.
                            if (v == "[") v = "("; else if (v == "]") v = ")"; else if (v == "&&") v = "and"; else if (v == "||") v = "or";
                            token = (LexRet.op, v, lineno);
                            break;
                        default:
                            token = (groups[i].Item2, v, lineno);
                            break;
                    }
                    return token;
                }
            }
        }
    }
}
