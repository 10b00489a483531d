/*
 * Holds a named entry with a category, a parent path and a key. It builds a full path by joining
 * the parent and the name with one slash, and it matches a given name against the key, the name or
 * that full path, ignoring case.
 */
using System;

namespace rro230o
{
    sealed class PathEntry
    {
        public string Name;
        public string Category;
        public string Parent;
        
        /// <summary>
        /// The one-argument constructor sets Key to the name. The parameterless constructor leaves
        /// every field empty.
        /// </summary>
        public string Key;
        public PathEntry()
        {
            Name = "";
            Category = "";
            Parent = "";
            Key = "";
        }

        public PathEntry(string name)
        {
            Name = name;
            Category = "";
            Parent = "";
            Key = name;
        }

        public PathEntry(string category, string name, string parent, string key)
        {
            Name = name;
            Category = category;
            Parent = parent;
            Key = key;
        }

        /// <summary>
        /// Example: Parent "/a" and Name "b" give "/a/b". Parent "/a/" also gives "/a/b", with no
        /// doubled slash. An empty Parent gives just "b".
        /// </summary>
        public string GetPath()
        {
            string path = Name;

            if (!(Parent.Length <= 0 || Parent.EndsWith("/")))
            {
                path = "/" + path;
            }

            path = Parent + path;

            return path;
        }

        public bool Matches(string name)
        {
            // The full path is passed to EngineUtil.EqualsIgnoreCase as the second argument, the reverse of the key and
            // name checks.
            return EngineUtil.EqualsIgnoreCase(Key, name) || EngineUtil.EqualsIgnoreCase(Name, name) || EngineUtil.EqualsIgnoreCase(name, GetPath());
        }
    }
}
