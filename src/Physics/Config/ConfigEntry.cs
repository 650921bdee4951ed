/*
 * Parses one config line of the form name = keys into a variable name and its key text.
 */
using System;
using System.Text.RegularExpressions;

namespace Physics.Config
{
    internal class ConfigEntry
    {
        string vartxt;
        string keystxt;

        public string Varible
        {
            get { return vartxt; }
        }
        public string Keys
        {
            get { return keystxt; }
        }
        
        public bool Set(string line)
        {
            Regex comment = new Regex("#");
            Regex split = new Regex("=");

            // Everything from the first # on is dropped, so a trailing comment never reaches the
            // split on =.
            string beforeComment = comment.Split(line)[0];

            string[] arr = split.Split(beforeComment);

            // Blank lines, comment-only lines and lines with two or more = signs fail here and
            // leave the previous values untouched.
            if (arr.Length != 2)
                return false;

            vartxt = arr[0].Trim();
            keystxt = arr[1].Trim();

            return true;
        }

    }
}
