using System;

namespace rro230o
{
    sealed class pib
    {
        public string N;
        public string C;
        public string h;
        
        public string crq;
        public pib()
        {
            N = "";
            C = "";
            h = "";
            crq = "";
        }

        /// <summary>
        /// The key defaults to the name, so a lookup by that name matches through either field.
        /// </summary>
        public pib(string name)
        {
            N = name;
            C = "";
            h = "";
            crq = name;
        }

        public pib(string category, string name, string parent, string key)
        {
            N = name;
            C = category;
            h = parent;
            crq = key;
        }

        public string L()
        {
            string det = N;

            // Adds a separator only when the parent is non-empty and lacks a trailing slash, so a
            // parent "a" and name "b" give "a/b", "a/" gives "a/b", and an empty parent gives just
            // "b".
            if (!(h.Length <= 0 || h.EndsWith("/")))
            {
                det = "/" + det;
            }

            det = h + det;

            return det;
        }

        public bool o(string sw)
        {
            // The full path is passed to pap.Y as the second argument, the reverse of the key and
            // name checks.
            bool det = (pap.Y(crq, sw) || pap.Y(N, sw) || pap.Y(sw, L()));
            return det;
        }
    }
}
