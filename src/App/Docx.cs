using System;
using System.Collections.Generic;

namespace GqDesk
{
    public static class Docx
    {
        public static string Save(string html, string path) { throw new NotImplementedException(); }
        public static List<Xlsx.Sheet> Sheets(string html) { throw new NotImplementedException(); }
    }
}
