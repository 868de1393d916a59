/*
 * Holds small helpers shared by the controls: a list of case-insensitive regular expressions
 * parsed from a ';'-separated string, an equality-based membership test over any sequence, and a
 * wrapper that sends a move, copy, delete or rename request to the Windows shell. The expression
 * list is replaced only as a whole, so a failed parse leaves the previous list in effect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SOLTATOR.Win32;

namespace SOLTATOR.CommonClass
{
    /// <summary>
    /// 区切り文字で分けた文字列の一つ
    /// </summary>
    public class CharSplitString
    {
        private string splitString;
        public CharSplitString(string splitString)
        {
            this.splitString = splitString;
        }
        /// <summary>
        /// 分けた文字列 (正規表現)
        /// </summary>
        public string SplitString
        {
            get { return splitString; }
        }
    }

    /// <summary>
    /// ';'で区切られた正規表現の一覧
    /// </summary>
    public class CharSplitStrings : IEnumerable
    {
        private List<CharSplitString> charSplitStrings = new List<CharSplitString>();

        /// <summary>
        /// 文字列を';'で分けて設定します。空の部分や正規表現として読めない部分があれば、何も変えずにfalseを返します。
        /// </summary>
        public bool SetCharSplitStringsString(string value)
        {
            // Entries are collected in a separate list and swapped in at the end, so a bad part
            // anywhere leaves the current list untouched. For "\.txt$;\.png$" two entries result;
            // for "\.doc$;" the empty part after the last ';' makes the call return false.
            List<CharSplitString> tmpCharSplitStrings = new List<CharSplitString>();
            foreach (string splitString in value.Split(';'))
            {
                if (splitString == "")
                    return false;
                try
                {
                    // The Regex is built only to prove the pattern parses, then discarded; a
                    // pattern such as "(" throws ArgumentException here.
                    new Regex(splitString, RegexOptions.IgnoreCase);
                }
                catch (ArgumentException)
                {
                    return false;
                }
                tmpCharSplitStrings.Add(new CharSplitString(splitString));
            }
            charSplitStrings = tmpCharSplitStrings;
            return true;
        }
        public IEnumerator GetEnumerator()
        {
            return charSplitStrings.GetEnumerator();
        }
    }

    /// <summary>
    /// 共通の関数
    /// </summary>
    public class StaticFunctions
    {
        /// <summary>
        /// objがenumerableの中にあるかどうか
        /// </summary>
        public static bool CheckExistObjectInIEnumerable(object obj, IEnumerable enumerable)
        {
            foreach (object item in enumerable)
            {
                // Static object.Equals is used, so two nulls match and boxed value types compare
                // by value.
                if (Equals(item, obj))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// ファイル・フォルダをdestinationFolderへ移動・コピーします。
        /// </summary>
        public static int SHFileOperation(IntPtr owner, string[] sources, string destinationFolder, SHFileOperationFlag shFileOperationFlag)
        {
            SHFILEOPSTRUCT shFileOpStruct = new SHFILEOPSTRUCT();
            shFileOpStruct.hwnd = owner;
            shFileOpStruct.wFunc = shFileOperationFlag;
            // Windows wants each list ended by a double null; the marshaller adds the last one.
            shFileOpStruct.pFrom = string.Join("\0", sources) + "\0";
            // pTo names a single folder, so it needs only the one extra terminator.
            shFileOpStruct.pTo = destinationFolder + "\0";
            // Returns the shell's result code unchanged; zero means success.
            return WindowsAPI.SHFileOperation(ref shFileOpStruct);
        }
    }
}
