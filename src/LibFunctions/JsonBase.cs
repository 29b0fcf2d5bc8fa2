/*
 * A small JSON reader built from two cooperating parts. JsonBase holds the whole text and a
 * cursor, and ReadNextTooken cuts the text into tokens one call at a time. JsonItem.Read builds a
 * tree by pulling tokens from that same JsonBase, recursing into each block or array. Read(string)
 * stores the text and its length, then parses a root item with End as its stop token. The lookup
 * methods then walk the finished tree and compare keys ignoring case. PushPosition and PopPosition
 * keep one saved cursor, so the parser can look one token ahead and step back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Policy;
using System.Text;


namespace LibFunctions
{
    public class JsonBase
    {
        /// <summary>
        /// Token kinds returned by ReadNextTooken. Key is never returned by it: JsonItem.Read
        /// receives Key as its end token to mean it is reading the value after a colon.
        /// </summary>
        public enum TookenTyp
        {
            Unknown,
            BeginBlock,
            EndBlock,
            BeginArray,
            EndArray,
            Assignment,
            Komma,
            Key,
            Value,
            LFCR,
            End
        }

        public class JsonItem
        {
            /// <summary>
            /// Block is {...}, Array is [...], and KeyValue is "k": v. Value is a plain string or
            /// bare value whose text is stored in key. Unknown is used when a value is followed by
            /// anything other than ':', ',' or the closing token.
            /// </summary>
            protected enum ItemTyp
            {
                Unknown,
                Block,
                Array,
                KeyValue,
                Value
            }

            private ItemTyp Typ;
            /// <summary>
            /// Nesting depth, used only by Dump to indent two spaces per level. A KeyValue item's
            /// value gets the same depth as the item itself.
            /// </summary>
            private int ebene;
            /// <summary>
            /// For a KeyValue item this is the name. For a Value item it is the text itself. Blocks
            /// and arrays leave it empty.
            /// </summary>
            private String key;
            /// <summary>
            /// Set only on KeyValue items: the item read after the colon, which may be a Value, a
            /// Block or an Array.
            /// </summary>
            private JsonItem value;
            /// <summary>
            /// Children. Only Block and Array items create this list; every other kind leaves it
            /// null.
            /// </summary>
            public List<JsonItem> Items;

            public JsonItem(int Ebene)
            {
                Typ = ItemTyp.Unknown;
                key = "";
                ebene = Ebene;
            }

            /// <summary>
            /// Appends an indented text form of this item and its subtree to sDump and returns the
            /// longer string; each child receives the text built so far. Example: a KeyValue "id"
            /// at depth 1 whose value is "7" gives "  KeyValue id   Value 7 \n", because the value
            /// item is indented at the same depth.
            /// </summary>
            public string Dump(string sDump)
            {
                int i;
                for (i = 0; i < ebene; i++)
                {
                    sDump += "  ";
                }

                sDump += string.Format("{0} {1} ", Typ, key);
                if (Items != null)
                {
                    sDump += "\n";
                    foreach (JsonItem item in Items)
                    {
                        sDump = item.Dump(sDump);
                    }

                    for (i = 0; i < ebene; i++)
                    {
                        sDump += "  ";
                    }

                    sDump += string.Format("Ende {0} {1} \n", Typ, key);
                }

                if (value != null)
                {
                    sDump = value.Dump(sDump);
                    sDump += "\n";
                }

                return sDump;
            }

            /// <summary>
            /// Depth-first search that returns this item or the first descendant reached through
            /// Items whose key matches. It does not look inside a KeyValue's value. Because Value
            /// items keep their text in key, a plain value whose text equals searchKey also counts
            /// as a match.
            /// </summary>
            public JsonItem Get(string searchKey)
            {
                if (String.Compare(key, searchKey, true) == 0)
                    return this;

                if (Items != null)
                    foreach (JsonItem item in Items)
                    {
                        JsonItem s = item.Get(searchKey);
                        if (s != null)
                            return s;
                    }

                return null;
            }

            public string GetKey()
            {
                return key;
            }

            /// <summary>
            /// Returns the value of this item, or of the first match found by Get among the
            /// children. If that match is a plain Value item, the result is null, because such
            /// items have no value.
            /// </summary>
            public JsonItem GetValue(string searchKey)
            {
                if (String.Compare(key, searchKey, true) == 0)
                    return value;

                if (Items != null)
                    foreach (JsonItem item in Items)
                    {
                        JsonItem s = item.Get(searchKey);
                        if (s != null)
                            return s.value;
                    }

                return null;
            }

            /// <summary>
            /// Returns 0 when the key is missing or its text is empty. int.Parse throws on text
            /// that is not an integer or does not fit an int, such as "1.5".
            /// </summary>
            public int GetValueInt(string searchKey, bool Rekursiv = false)
            {
                string s = GetValueString(searchKey, Rekursiv);
                if (string.IsNullOrEmpty(s))
                    return 0;

                return int.Parse(s);
            }

            /// <summary>
            /// DateTime.MaxValue stands for a missing or empty value. DateTime.Parse reads the text
            /// using the current culture.
            /// </summary>
            public DateTime GetValueDateTime(string searchKey, bool Rekursiv = false)
            {
                string s = GetValueString(searchKey, Rekursiv);
                if (string.IsNullOrEmpty(s))
                    return DateTime.MaxValue;

                return DateTime.Parse(s);
            }

            /// <summary>
            /// Returns the text of a plain value stored under searchKey, or null. Without Rekursiv
            /// it looks at this item and its direct children only. With Rekursiv it also descends
            /// into each child and into a block or array value. Example: for the array
            /// [{"id":"7"}], a non-recursive lookup of "id" on the Array item returns "7", because
            /// its single Block child is searched instead of the array itself.
            /// </summary>
            public string GetValueString(string searchKey, bool Rekursiv = false)
            {
                if (String.Compare(key, searchKey, true) == 0 && value != null && value.Typ == ItemTyp.Value)
                    return value.key;

                if (Items != null)
                {
                    List<JsonItem> iiTems = Items;
                    //im ersten 'Block'
                    if (!Rekursiv && Items.Count == 1 && Items[0].Typ == ItemTyp.Block)
                    {
                        // A single Block child with no children of its own gives null immediately.
                        iiTems = Items[0].Items;
                        if (iiTems == null)
                            return null;
                    }

                    foreach (JsonItem item in iiTems)
                    {
                        if (String.Compare(item.key, searchKey, true) == 0)
                        {
                            // A match whose value is a block, an array or missing is passed over,
                            // so a later sibling with the same key and a plain value can still be
                            // found.
                            if (item.value == null || item.value.Typ != ItemTyp.Value)
                                continue;

                            return item.value.key;
                        }

                        if (Rekursiv)
                        {
                            string s = item.GetValueString(searchKey, Rekursiv);
                            if (s != null)
                                return s;
                        }
                    }
                }

                // In recursive mode a KeyValue item whose value is an object or array is searched
                // as well, since those children hang off value rather than Items.
                if (Rekursiv)
                    if (value != null && value.Typ != ItemTyp.Value)
                    {
                        string s = value.GetValueString(searchKey, Rekursiv);
                        if (s != null)
                            return s;
                    }

                return null;
            }


            /// <summary>
            /// Parses one item starting at the tokenizer's cursor. It returns false when the first
            /// token after line breaks is endTookenTyp, or is anything that cannot start an item.
            /// The block and array loops use that false to end. It returns true once an item is
            /// read. With endTookenTyp Key, a Value token is taken directly as the right side of a
            /// key/value pair.
            /// </summary>
            public bool Read(JsonBase json, TookenTyp endTookenTyp)
            {
                TookenTyp t;
                do
                {
                    t = json.ReadNextTooken();
                } while (t == TookenTyp.LFCR);

                // The closing '}' or ']' is consumed here, so the parent's loop ends with the
                // cursor already past it.
                if (t == endTookenTyp)
                {
                    return false; //ende
                }

                // A leading comma separates this item from the previous sibling. A value read
                // after a colon returns without consuming the comma, so the next sibling meets it
                // here. Only one comma is skipped.
                if (t == TookenTyp.Komma)
                {
                    t = json.ReadNextTooken();
                }

                while (t == TookenTyp.LFCR)
                {
                    t = json.ReadNextTooken();
                }

                bool bItemsAvailable = true;
                switch (t)
                {
                    case TookenTyp.BeginBlock:
                        Typ = ItemTyp.Block;
                        Items = new List<JsonItem>();
                        // Children are read at depth+1 until one reports the closing brace. A
                        // child that returns false is not added.
                        do
                        {
                            JsonItem ji = new JsonItem(ebene + 1);
                            if (bItemsAvailable = ji.Read(json, TookenTyp.EndBlock))
                                Items.Add(ji);
                        } while (bItemsAvailable);

                        break;
                    case TookenTyp.BeginArray:
                        Typ = ItemTyp.Array;
                        Items = new List<JsonItem>();
                        do
                        {
                            JsonItem ji = new JsonItem(ebene + 1);
                            if (bItemsAvailable = ji.Read(json, TookenTyp.EndArray))
                                Items.Add(ji);
                        } while (bItemsAvailable);

                        break;
                    case TookenTyp.Value:
                        if (endTookenTyp == TookenTyp.Key)
                        {
                            Typ = ItemTyp.Value;
                            key = json.sAktTooken;
                            return true;
                        }

                        // One token of look-ahead decides the case: ':' makes this a key, while
                        // ',' or the closing token makes it a plain element.
                        json.PushPosition();
                        t = json.ReadNextTooken();
                        while (t == TookenTyp.LFCR)
                        {
                            t = json.ReadNextTooken();
                        }

                        if (t == TookenTyp.Assignment)
                        {
                            // sAktTooken still holds the key text, because ReadNextTooken does not
                            // change it for ':'. The result of reading the value is not checked.
                            Typ = ItemTyp.KeyValue;
                            key = json.sAktTooken;
                            value = new JsonItem(ebene);
                            value.Read(json, TookenTyp.Key);
                        }
                        else if (t == TookenTyp.Komma || t == endTookenTyp)
                        {
                            // Example: in ["a","b"], reading "b" finds ']'. The cursor is rewound
                            // so the next sibling's Read sees ']' and ends the array loop. A
                            // comma, by contrast, stays consumed.
                            Typ = ItemTyp.Value;
                            key = json.sAktTooken;
                            if (t == endTookenTyp)
                            {
                                json.PopPosition();
                            }

                            return true; //leerer Value "description": "",  oder Ende
                        }
                        else
                        {
                            // The look-ahead token stays consumed, and the item is still reported
                            // as read.
                            Typ = ItemTyp.Unknown;
                        }

                        break;
                    default:
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// True when the quote at index quote follows an odd number of backslashes, counted back no
        /// further than index from, so it is escaped and does not end the string.
        /// </summary>
        internal static bool IsEscapedQuote(string text, int quote, int from)
        {
            int bs = 0;
            while (quote - 1 - bs >= from && text[quote - 1 - bs] == '\\')
                bs++;
            // Example: with three backslashes before the quote, bs is 3 (odd), so the quote is
            // escaped. With two, bs is 2 (even), so the string ends at this quote.
            return bs % 2 == 1;
        }

        /// <summary>
        /// The full JSON text. AktPos indexes into it, and Len caches its length.
        /// </summary>
        protected string data;
        protected int AktPos;
        protected int Len;
        /// <summary>
        /// Brace depth kept by the tokenizer, rising at '{' and falling at '}'. The tree uses each
        /// JsonItem's own depth instead.
        /// </summary>
        protected int Ebene;
        /// <summary>
        /// Only one saved position exists. A second PushPosition overwrites the first, so only one
        /// look-ahead can be pending at a time.
        /// </summary>
        protected int pushPosition;
        public JsonItem root;
        /// <summary>
        /// Text of the most recent Value token. Structural tokens leave it unchanged, which the
        /// parser relies on after reading ':'.
        /// </summary>
        private string sAktTooken = "";

        public JsonBase()
        {
            data = "";
            AktPos = 0;
            Ebene = 0;
            Len = 0;
            pushPosition = 0;
        }

        public void PushPosition()
        {
            pushPosition = AktPos;
        }

        public void PopPosition()
        {
            AktPos = pushPosition;
        }

        /// <summary>
        /// Passes on the root item's result. That is false for empty text, or when the first token
        /// cannot start an item. The parsed tree is left in root.
        /// </summary>
        public bool Read(string Data)
        {
            data = Data;
            Len = data.Length;
            root = new JsonItem(0);
            return root.Read(this, TookenTyp.End);
        }

        /// <summary>
        /// Reads a fixed file, decodes it as UTF-8 and parses it into a local tree rather than
        /// root. It then dumps the tree and reads "title" and "id" from each child of the "Items"
        /// value. It returns false when opening the file raises an IOException or when no "Items"
        /// key is found.
        /// </summary>
        public bool Test()
        {
            string sFileName = @"C:\Temp\2.txt";
            byte[] contents;

            try
            {
                using (var sourceStream = new FileStream(sFileName, FileMode.Open, FileAccess.Read))
                {
                    using (var fileReader = new BinaryReader(sourceStream))
                    {
                        contents = new byte[sourceStream.Length];
                        fileReader.Read(contents, 0, Convert.ToInt32(sourceStream.Length));
                    }
                }
            }
            catch (IOException ioEx)
            {
                Tracer.Error(string.Format("JsonItem Test Open File {0} failed. {1}", sFileName, ioEx.Message));
                return false;
            }

            data = Encoding.UTF8.GetString(contents, 0, contents.Length);

            // The cursor and depth are reset here because data is replaced directly, without going
            // through Read(string).
            AktPos = 0;
            Ebene = 0;
            Len = data.Length;
            JsonItem Root = new JsonItem(0);
            Root.Read(this, TookenTyp.End);
            string s = "";
            s = Root.Dump(s);

            JsonItem Item = Root.GetValue("Items");
            if (Item == null)
                return false;

            foreach (JsonItem subItem in Item.Items)
            {
                string s1 = subItem.GetValueString("title");
                string id = subItem.GetValueString("id");
            }

            return true;
        }

        /// <summary>
        /// Returns the next token and moves the cursor past it; for strings and bare values the
        /// text goes to sAktTooken. Only spaces and tabs are skipped; line breaks come back as LFCR.
        /// </summary>
        protected TookenTyp ReadNextTooken()
        {
            while (AktPos < Len && (data[AktPos] == ' ' || data[AktPos] == '\t'))
                AktPos++;

            // End is returned for every call made once the text is used up.
            if (AktPos >= Len)
                return TookenTyp.End;

            TookenTyp t = TookenTyp.Unknown;
            // Read
            switch (data[AktPos])
            {
                // \r and \n are separate tokens, so a CRLF pair gives two LFCR tokens. The parser
                // skips them in loops.
                case '\n':
                case '\r':
                    t = TookenTyp.LFCR;
                    break;
                case '{':
                    Ebene++;
                    t = TookenTyp.BeginBlock;
                    break;
                case '}':
                    t = TookenTyp.EndBlock;
                    Ebene--;
                    break;
                case '[':
                    t = TookenTyp.BeginArray;
                    break;
                case ']':
                    t = TookenTyp.EndArray;
                    break;
                case ':':
                    t = TookenTyp.Assignment;
                    break;
                case ',':
                    t = TookenTyp.Komma;
                    break;
                // Example: for "ab" at position 0, the closing quote is found at 3, the token is
                // "ab", and the cursor ends at 4 after the shared increment. The search starts at
                // AktPos+1, so a real closing quote can never be at index 0. pos 0 therefore
                // serves only as the signal to keep searching.
                case '\"':
                    t = TookenTyp.Value;
                    sAktTooken = "";
                    int pos;
                    int posSuche = AktPos;
                    do
                    {
                        // A quote after an odd number of backslashes does not end the string, so the
                        // search goes on from there. The escapes stay in the token text.
                        posSuche = pos = data.IndexOf('\"', posSuche + 1);
                        if (IsEscapedQuote(data, pos, AktPos + 1))
                            pos = 0;
                    } while (pos == 0);

                    // An unterminated string moves the cursor past the opening quote and returns
                    // Unknown. The parser treats Unknown as "no item".
                    if (pos < 0)
                    {
                        AktPos++;
                        return TookenTyp.Unknown;
                    }

                    sAktTooken = data.Substring(AktPos + 1, pos - (AktPos + 1));
                    AktPos = pos;
                    break;
                // A bare value such as a number, true or null runs up to the first of the
                // characters below. If none of them follows, Unknown is returned. A tab or ':'
                // does not end a bare value.
                default:
                    t = TookenTyp.Value;
                    char[] sucheEnde = { '}', ',', '\r', '\n', ']', ' ' };
                    int posEnde = data.IndexOfAny(sucheEnde, AktPos);
                    if (posEnde < 0)
                    {
                        AktPos++;
                        return TookenTyp.Unknown;
                    }

                    sAktTooken = data.Substring(AktPos, posEnde - AktPos);
                    // A space or line break that ends the value is skipped by the increment below
                    // rather than returned as a token.
                    AktPos = posEnde;
                    // Steps back onto '}', ']' or ',' so the shared increment below leaves the cursor
                    // on it and the next call returns it as a token.
                    if (data[AktPos] == '}' || data[AktPos] == ',' || data[AktPos] == ']')
                        AktPos--;

                    break;
            }

            // Every token leaves the cursor on its last character, so this single increment moves
            // past it.
            AktPos++;
            return t;
        }
    }
}
