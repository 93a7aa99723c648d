// Stand-in for Crosstales Bad Word Filter (Crosstales.BWF) and its Crosstales.Common singleton base: a word-list
// check whose list is empty, so no text is flagged.
using System;
using System.Collections.Generic;

namespace Crosstales.Common.Util
{
    public abstract class Singleton<T> where T : Singleton<T>, new()
    {
        static T _instance;
        public static T Instance => _instance ??= new T();
    }
}

namespace Crosstales.BWF
{
    public class BWFManager : Crosstales.Common.Util.Singleton<BWFManager>
    {
        readonly HashSet<string> _badWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var word in text.Split(new[] { ' ', '\t', '\n', '\r', '.', ',', '!', '?', '-', '_' }, StringSplitOptions.RemoveEmptyEntries))
                if (_badWords.Contains(word)) return true;
            return false;
        }
    }
}
