/*
 * Holds one document run's settings and running state: whether AI is used, optional callbacks for
 * progress text and cancellation, counters and notes, and text gathered per item under the keys
 * that KeyOf builds.
 */
using System;
using System.Collections.Generic;

namespace GqDesk
{
    /// <summary>一次出卷的选项与过程：是否用 AI、进度回报、取消、AI 写好的正文与计数。</summary>
    public class DocOpt
    {
        public bool UseAi;
        public Action<string> Step;
        public Func<bool> Cancelled;
        /// <summary>
        /// Stop is false when no Cancelled callback is set, so callers can poll it without a null
        /// check.
        /// </summary>
        public bool Stop { get { return Cancelled != null && Cancelled(); } }

        public int Calls, Ok, Fail;
        public List<string> Notes = new List<string>();

        public Dictionary<string, AiRdText> RdText = new Dictionary<string, AiRdText>();
        public Dictionary<string, string> PsText = new Dictionary<string, string>();
        public string[] OrgText;
        public string[] ActText;

        public void Say(string text) { if (Step != null) Step(text); }

        /// <summary>
        /// Null Code or Name becomes empty, and the RD and PS prefixes keep the two kinds of item
        /// apart: an RD item and a PS item with equal code, name and year still get different keys,
        /// for example "RD|A1|x|2020" and "PS|A1|x|2020".
        /// </summary>
        public static string KeyOf(RdItem r) { return "RD|" + (r.Code ?? "") + "|" + (r.Name ?? "") + "|" + r.Year; }
        public static string KeyOf(PsItem p) { return "PS|" + (p.Code ?? "") + "|" + (p.Name ?? "") + "|" + p.Year; }
    }
}
