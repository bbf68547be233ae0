using System;
using System.Text.RegularExpressions;
using nglib;

namespace VSHub
{
    internal partial class ViEmuSearch
    {
        /// <summary>
        /// Drops the hlsearch ranges of the lines from..to, then adds one for every match of the
        /// highlighted search in those lines. The search ignores case when asked to, unless smart
        /// case is on and the pattern has a capital; the search's own case flags win over both.
        /// </summary>
        internal unsafe void LowLevelRescanHLS(ViEmuPos from, ViEmuPos to)
        {
            uint lastLine = Math.Min(to.Line, m_qView.Buffer.GetLineCount() - 1u);
            RemoveHLSearchRange(new ViEmuRange(new ViEmuPos(from.Line, 0u), new ViEmuPos(lastLine, m_qView.Buffer.GetLineLength(lastLine)), TextRangeType.ViChar));

            search_t* pSearch = m_pHLSearch;
            if (pSearch == null || pSearch->m_pattern.m_iLength == 0)
            {
                return;
            }
            string strPattern = new string(pSearch->m_pattern.m_pText, 0, pSearch->m_pattern.m_iLength);

            bool bIgnoreCase = m_HLSearch_ignorecase && !(m_HLSearch_smartcase && HasUpperCase(strPattern));
            if (pSearch->m_bIgnoreCase != 0)
            {
                bIgnoreCase = true;
            }
            if (pSearch->m_bMatchCase != 0)
            {
                bIgnoreCase = false;
            }

            Regex qRegex;
            try
            {
                qRegex = new Regex(strPattern, bIgnoreCase ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : RegexOptions.CultureInvariant);
            }
            catch (ArgumentException)
            {
                // A pattern that is not a valid expression highlights nothing.
                return;
            }

            for (uint line = from.Line; line <= lastLine; ++line)
            {
                string strLine = m_qView.Buffer.GetSnapshotLine(line).GetText();
                foreach (Match match in qRegex.Matches(strLine))
                {
                    if (match.Length > 0)
                    {
                        AddHLSearchRange(line, (uint)match.Index, line, (uint)(match.Index + match.Length));
                    }
                }
            }
        }

        static bool HasUpperCase(string _strPattern)
        {
            foreach (char ch in _strPattern)
            {
                if (Char.IsUpper(ch))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
