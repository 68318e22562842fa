/*
 * Keeps a config file as a list of raw lines and edits them in place, so untouched lines, comments
 * and the line-ending style are written back as they were. Every query and edit runs each line
 * through LineRx, which splits it into indentation, a run of '#' marks, the key and the value. A
 * line whose hash group holds a '#' counts as a commented-out variant of its key. Load builds the
 * list, the getters read it, the setters change it and raise Dirty, and Save joins it again. Keys
 * of the form prefix.N are placed among their numbered neighbours when inserted or re-enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace BrideNex.Core
{
    /// <summary>
    /// Конфиг игры построчно: «ключ = значение», выключенные варианты
    /// закомментированы знаком «#». Порядок строк, комментарии и перевод
    /// строки файла при записи сохраняются.
    /// </summary>
    public class CfgFile
    {
        /// <summary>
        /// Line separator found at load; Save joins the lines with it.
        /// </summary>
        private readonly string _newline;
        private readonly Encoding _encoding;

        public string Path { get; }
        public bool Dirty { get; private set; }

        /// <summary>
        /// Lines without their separators; a trailing newline in the file shows up as an empty last
        /// element, which is how Save puts it back.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        private CfgFile(string path, IEnumerable<string> lines, string newline, Encoding encoding)
        {
            Path = path;
            _lines.AddRange(lines);
            _newline = newline;
            _encoding = encoding;
        }

        public static CfgFile Load(string path)
        {
            var text = File.ReadAllText(path, Encoding.UTF8);
            // A single CRLF anywhere makes the whole file count as CRLF. Splitting accepts both
            // forms, so a mixed file is written back with CRLF throughout.
            var newline = text.Contains("\r\n") ? "\r\n" : "\n";
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            // The file is written back as UTF-8 without a byte order mark, whatever it started
            // with.
            return new CfgFile(path, lines, newline, new UTF8Encoding(false));
        }

        /// <summary>Значение первой незакомментированной строки ключа.</summary>
        public string? GetActive(string key)
        {
            // Scans from the top; null when the key is missing or all its lines are commented.
            foreach (var line in _lines)
            {
                var m = LineRx.Match(line);
                if (m.Success && KeyEquals(m.Groups["key"].Value, key) && !IsCommented(m))
                    return Unquote(m.Groups["val"].Value);
            }
            return null;
        }

        /// <summary>Все встреченные значения ключа, включая закомментированные, без повторов.</summary>
        public List<string> GetAllVariants(string key)
        {
            var res = new List<string>();
            foreach (var line in _lines)
            {
                var m = LineRx.Match(line);
                // Both active and commented lines count. Empty values are skipped, and
                // List.Contains compares case-sensitively, so 'On' and 'on' are both listed.
                if (!m.Success || !KeyEquals(m.Groups["key"].Value, key)) continue;
                var v = Unquote(m.Groups["val"].Value);
                if (!string.IsNullOrEmpty(v) && !res.Contains(v))
                    res.Add(v);
            }
            return res;
        }

        /// <summary>
        /// Makes value the one active line for key and comments out any other active line of that
        /// key.
        /// </summary>
        public void SetValue(string key, string value, bool quoted = false, bool preserveVariants = false)
        {
            // quoted only affects what is written; matching against existing lines still uses the
            // bare value, because Unquote strips their quotes.
            var written = quoted ? "\"" + value + "\"" : value;
            // chosen is the first line, commented or not, whose value already equals value
            // ignoring case, so an existing variant is switched back on instead of duplicated.
            // found holds every line of the key in file order.
            int chosen = -1;
            var found = new List<int>();
            for (int i = 0; i < _lines.Count; i++)
            {
                var m = LineRx.Match(_lines[i]);
                if (!m.Success || !KeyEquals(m.Groups["key"].Value, key)) continue;
                found.Add(i);
                if (chosen < 0 && string.Equals(Unquote(m.Groups["val"].Value), value, StringComparison.OrdinalIgnoreCase))
                    chosen = i;
            }

            if (found.Count == 0)
            {
                // Нумерованный ключ встаёт к своим соседям, остальные — в конец файла.
                int at = NumberedInsertIndex(key);
                if (at >= 0)
                {
                    _lines.Insert(at, key + " = " + written);
                    Dirty = true;
                    return;
                }
                // Trailing blank lines are dropped and one blank separator is added, e.g. ["a =
                // 1", ""] becomes ["a = 1", "", "key = v"].
                while (_lines.Count > 0 && _lines[_lines.Count - 1].Trim().Length == 0)
                    _lines.RemoveAt(_lines.Count - 1);
                _lines.Add("");
                _lines.Add(key + " = " + written);
                Dirty = true;
                return;
            }

            // With preserveVariants and no line holding value, the active lines are commented and
            // the new line goes right after the key's last line: 'x = 1' and '#x = 2' with value 3
            // give '#x = 1', '#x = 2', 'x = 3'. This path does not reorder numbered keys.
            if (chosen < 0 && preserveVariants)
            {
                // Прежние варианты остаются в файле закомментированными, новый — после них.
                foreach (int i in found)
                {
                    var m = LineRx.Match(_lines[i]);
                    if (IsCommented(m)) continue;
                    var lead = m.Groups["lead"].Value;
                    // The '#' goes after the indentation, so the line keeps its indent and LineRx
                    // still reads it as commented.
                    _lines[i] = lead + "#" + _lines[i].Substring(lead.Length);
                }
                _lines.Insert(found[found.Count - 1] + 1, key + " = " + written);
                Dirty = true;
                return;
            }

            // No line holds value: overwrite the first active line, or the first line of the key
            // when all are commented.
            if (chosen < 0)
            {
                chosen = found[0];
                foreach (int i in found)
                {
                    if (!IsCommented(LineRx.Match(_lines[i])))
                    {
                        chosen = i;
                        break;
                    }
                }
            }

            // The chosen line is rebuilt as 'key = value' keeping only its indentation, which
            // drops any '#' and normalises spacing and the key's casing. Dirty rises only when the
            // text really changes.
            foreach (int i in found)
            {
                var m = LineRx.Match(_lines[i]);
                var lead = m.Groups["lead"].Value;
                if (i == chosen)
                {
                    var line = lead + key + " = " + written;
                    if (_lines[i] != line)
                    {
                        _lines[i] = line;
                        Dirty = true;
                    }
                }
                else if (!IsCommented(m))
                {
                    _lines[i] = lead + "#" + _lines[i].Substring(lead.Length);
                    Dirty = true;
                }
            }
            // A re-enabled numbered line may sit away from its neighbours, so it is moved into
            // order.
            RelocateNumbered(key);
        }

        /// <summary>
        /// Ключи вида «prefix.N», по одному пункту на ключ, по возрастанию N.
        /// Пункт включён, если хоть одна его строка не закомментирована.
        /// </summary>
        public List<Entry> GetNumbered(string prefix)
        {
            // Keys compare ignoring case, so 'mod.1' and 'MOD.1' form one entry. The first line of
            // a key sets Value; a later active line replaces it only while the entry is still
            // disabled, so Value comes from the first active line, or from the first line when all
            // are commented.
            var byKey = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            var res = new List<Entry>();
            foreach (var line in _lines)
            {
                var m = LineRx.Match(line);
                if (!m.Success) continue;
                var key = m.Groups["key"].Value;
                // The prefix group is greedy, so 'a.b.3' gives prefix 'a.b' and number 3; numbers
                // too large for int are skipped by TryParse.
                var nm = NumberedRx.Match(key);
                if (!nm.Success || !KeyEquals(nm.Groups["prefix"].Value, prefix)
                    || !int.TryParse(nm.Groups["n"].Value, out int n)) continue;

                bool enabled = !IsCommented(m);
                if (byKey.TryGetValue(key, out var known))
                {
                    if (enabled && !known.Enabled)
                    {
                        known.Enabled = true;
                        known.Value = Unquote(m.Groups["val"].Value);
                    }
                }
                else
                {
                    var entry = new Entry { Key = key, Number = n, Value = Unquote(m.Groups["val"].Value), Enabled = enabled };
                    byKey[key] = entry;
                    res.Add(entry);
                }
            }
            // List.Sort is not stable, so keys with the same number, such as 'p.1' and 'p.01', can
            // come out in either order.
            res.Sort((a, b) => a.Number.CompareTo(b.Number));
            return res;
        }

        /// <summary>
        /// Disabling comments every active line of the key. Enabling does nothing if a line is
        /// already active; otherwise only the first commented line is switched on. A key with no
        /// lines is left alone.
        /// </summary>
        public void SetEnabled(string key, bool enabled)
        {
            int firstCommented = -1;
            bool anyActive = false;
            for (int i = 0; i < _lines.Count; i++)
            {
                var m = LineRx.Match(_lines[i]);
                if (!m.Success || !KeyEquals(m.Groups["key"].Value, key)) continue;
                if (IsCommented(m))
                {
                    if (firstCommented < 0) firstCommented = i;
                }
                else
                {
                    anyActive = true;
                    if (!enabled)
                    {
                        var lead = m.Groups["lead"].Value;
                        _lines[i] = lead + "#" + _lines[i].Substring(lead.Length);
                        Dirty = true;
                    }
                }
            }
            if (!enabled || anyActive || firstCommented < 0) return;

            var hash = LineRx.Match(_lines[firstCommented]).Groups["hash"];
            // The whole hash group goes, including repeated '#' and the blanks after them: '  ##
            // key = 1' becomes '  key = 1'.
            _lines[firstCommented] = _lines[firstCommented].Remove(hash.Index, hash.Length);
            Dirty = true;
        }

        public void RemoveKey(string key)
        {
            // Walks backwards so RemoveAt does not shift lines still to be visited; commented
            // variants are removed too.
            for (int i = _lines.Count - 1; i >= 0; i--)
            {
                var m = LineRx.Match(_lines[i]);
                if (m.Success && KeyEquals(m.Groups["key"].Value, key))
                {
                    _lines.RemoveAt(i);
                    Dirty = true;
                }
            }
        }

        public void Save()
        {
            File.WriteAllText(Path, string.Join(_newline, _lines), _encoding);
            Dirty = false;
        }

        /// <summary>
        /// Copies only when no backup file exists, so the oldest backup is kept and later calls
        /// never overwrite it.
        /// </summary>
        public void BackupOnce(string suffix = ".launcher.bak")
        {
            var backup = Path + suffix;
            if (!File.Exists(backup))
                File.Copy(Path, backup);
        }

        /// <summary>
        /// Куда вставить «prefix.N»: после последнего соседа с меньшим номером,
        /// иначе перед первым соседом; -1, если соседей нет.
        /// </summary>
        private int NumberedInsertIndex(string key)
        {
            // Returns -1 when key has no number or no line of its prefix exists, commented lines
            // included. Example: neighbours p.1 at index 3 and p.5 at 4; inserting p.3 gives 4,
            // right after p.1; inserting p.0 gives 3, before the first neighbour. lastLower is the
            // last lower-numbered line in file order, not the one with the highest number.
            var km = NumberedRx.Match(key);
            if (!km.Success || !int.TryParse(km.Groups["n"].Value, out int n)) return -1;
            var prefix = km.Groups["prefix"].Value;

            int first = -1, lastLower = -1, last = -1;
            for (int i = 0; i < _lines.Count; i++)
            {
                var m = LineRx.Match(_lines[i]);
                if (!m.Success) continue;
                var nm = NumberedRx.Match(m.Groups["key"].Value);
                if (!nm.Success || !KeyEquals(nm.Groups["prefix"].Value, prefix)
                    || !int.TryParse(nm.Groups["n"].Value, out int other)) continue;
                last = i;
                if (first < 0) first = i;
                if (other < n) lastLower = i;
            }
            if (last < 0) return -1;
            return lastLower < 0 ? first : lastLower + 1;
        }

        private void RelocateNumbered(string key)
        {
            if (!NumberedRx.IsMatch(key)) return;

            int from = -1;
            for (int i = 0; i < _lines.Count && from < 0; i++)
            {
                var m = LineRx.Match(_lines[i]);
                if (m.Success && !IsCommented(m) && KeyEquals(m.Groups["key"].Value, key))
                    from = i;
            }
            // Only the first active line of the key moves; without one nothing changes.
            if (from < 0) return;

            var line = _lines[from];
            // The line is taken out before NumberedInsertIndex runs so its own position does not
            // count; if the target equals the old position it goes back unchanged and Dirty is not
            // touched.
            _lines.RemoveAt(from);
            int to = NumberedInsertIndex(key);
            if (to < 0 || to == from)
            {
                _lines.Insert(from, line);
                return;
            }
            _lines.Insert(to, line);
            // The move can leave several blank lines at the end; they are collapsed to one.
            while (_lines.Count > 1 && _lines[_lines.Count - 1].Trim().Length == 0 && _lines[_lines.Count - 2].Trim().Length == 0)
                _lines.RemoveAt(_lines.Count - 1);
            Dirty = true;
        }

        /// <summary>
        /// The hash group can match no '#' at all or only blanks, so a line counts as commented
        /// only when it holds at least one '#'.
        /// </summary>
        private static bool IsCommented(Match m) => m.Groups["hash"].Value.Contains("#");

        private static bool KeyEquals(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Значение в кавычках — до второй кавычки, хвост после неё отбрасывается.</summary>
        private static string Unquote(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            if (s.Length >= 2 && s[0] == '"')
            {
                int end = s.IndexOf('"', 1);
                // Without a closing quote everything after the opening quote is kept; e.g. '"a b"
                // # c' gives 'a b', '"a b' gives 'a b'.
                return end > 0 ? s.Substring(1, end - 1) : s.Substring(1);
            }
            return s;
        }

        /// <summary>
        /// Lines without '=' or with a key outside letters, digits, '_', '.' and '-' do not match
        /// and are ignored everywhere, so a prose comment such as '# see note = x' is not read as a
        /// key. The lazy value stops before trailing blanks: 'k = v  ' gives 'v'.
        /// </summary>
        private static readonly Regex LineRx = new Regex(
            @"^(?<lead>[ \t]*)(?<hash>#*[ \t]*)(?<key>[A-Za-z0-9_.\-]+)[ \t]*=[ \t]*(?<val>.*?)[ \t]*$",
            RegexOptions.Compiled);

        private static readonly Regex NumberedRx = new Regex(@"^(?<prefix>.+)\.(?<n>\d+)$", RegexOptions.Compiled);

        /// <summary>
        /// One numbered key as GetNumbered reports it; changing an Entry does not change the file
        /// lines.
        /// </summary>
        public class Entry
        {
            public string Key { get; set; }
            public int Number { get; set; }
            public string Value { get; set; }
            public bool Enabled { get; set; }
        }
    }
}
