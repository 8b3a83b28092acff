/*
 * Reads and writes an INI-style text configuration made of key=value lines, optional [name]
 * headers that start sections, and lines beginning with # that are skipped. Load (from a file) and
 * parse (from a string) pass each line to getSectionName. A header opens a new child KConfig, and
 * any other line goes to setLine, which stores it in the current target's parameters under a
 * lowercased key. Sections are one level deep and kept in h_sections. ConfigInfo, DumpConfigList
 * and save write the top-level keys first, then each section's header and keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace ALTEVEL.Win.Updater
{
	/// <summary>
	/// Kay Config　管理
	/// </summary>
	public class KConfig
	{
		/// <summary>
		/// 設定ファイルからロードする 簡易ロード
		/// </summary>
		/// <param name="path">ファイルパス</param>
		/// <param name="fname">ファイル名</param>
		/// <returns>成功したか</returns>
		public bool Load(string path, string fname)
		{
			// A null path counts as empty, so fname alone is used, relative to the working
			// directory.
			string _fnametmp = Path.Combine(path ?? "", fname);
			if (File.Exists(_fnametmp) == false) { return false; }
			StreamReader _sr = null;
			try
			{
				_sr = new StreamReader(_fnametmp, this.Enccoding);
				string _line = null;
				// Existing parameters are not cleared, so loading merges into this instance. Keys
				// before the first header go here, and keys after a header go into that section's
				// child.
				KConfig _config = this;
				while ((_line = _sr.ReadLine()) != null)
				{
					// Blank lines are skipped here; setLine skips them too for parse.
					if (_line == null) continue;
					if (_line.Length <= 0) continue;
					string _section_name = getSectionName(_line);
					if (_section_name != null)
					{
						_config = new KConfig();
						this.sections.Add(_config);

						// A repeated section name replaces the earlier entry, so only the last
						// block's keys can be looked up or saved.
						if (this.h_sections[_section_name] != null)
							this.h_sections.Remove(_section_name);
						this.h_sections.Add(_section_name, _config);



					}
					else
					{
						setLine(_line, _config);
					}
				}
			}
			catch (Exception _e)
			{
				// Any read failure is printed and gives false, but keys read before the failure
				// stay stored.
				String _st = "KConfig.load failed.  " + _fnametmp + " " + _e;
				Console.Out.WriteLine(_st);
				return false;
			}
			finally
			{
				_sr?.Close();
			}
			return true;
		}

		/// <summary>
		/// データの内容を解析して取り込む
		/// </summary>
		/// <param name="data">設定データファイル内容</param>
		/// <returns>load success count</returns>
		public int parse(string data) { return parse(data, "\n"); }
		public int parse(string data, string sep)
		{
			if (data == null) return 0;
			int _loadcnt = 0;

			// Only the first character of sep splits the data, so sep must be non-empty. With
			// "\n", CRLF data leaves a trailing \r, which the trimming in setLine and the header
			// parse both tolerate.
			string[] _lines = data.Split(sep.ToCharArray()[0]);
			KConfig _config = this;

			for (int l_i = 0; l_i < _lines.Length; l_i++)
			{
				string _section_name = getSectionName(_lines[l_i]);
				if (_section_name != null)
				{
					KConfig _new_config = new KConfig();
					this.sections.Add(_new_config);
					if (this.h_sections[_section_name] != null)
						this.h_sections.Remove(_section_name);

					this.h_sections.Add(_section_name, _new_config);
					// Registered once, under the name as written, as Load does; sections do not nest.
					_config = _new_config;
				}
				else
				{
					if (setLine(_lines[l_i], _config) == true)
						_loadcnt++;
				}
			}
			// Only stored key lines are counted, not headers, comments or blank lines.
			return _loadcnt;
		}

		private string getSectionName(string line)
		{
			if (line.IndexOf("#") == 0) return null;
			int _s = line.IndexOf("[");
			int _e = line.IndexOf("]");
			// Only a line that starts with "[" (after spaces) is a header, so a value such as
			// "url=http://[::1]/" stays a key=value line.
			if (_s >= 0 && _e >= _s && line.TrimStart().StartsWith("["))
			{
				// The text between the first [ and the first ] is returned untrimmed: "[main]"
				// gives "main", "[ a ]" gives " a ", and "[]" gives an empty name.
				return line.Substring(_s + 1, (_e) - (_s + 1));
			}
			return null;

		}


		/// <summary>
		/// 設定情報ファイルを読み込み
		/// </summary>
		/// <param name="line">ファイル内テキスト</param>
		/// <param name="config">設定格納先</param>
		/// <returns></returns>
		private bool setLine(string line, KConfig config)
		{
			// # marks a comment only in the first position, so " #x" becomes the key "#x".
			if (line.IndexOf("#") == 0) return false;
			if (line.Trim().Length == 0) return false;
			// Only the first = separates key from value, and the rest is rejoined. For example,
			// "Url = a=b " gives key "url" and value "a=b", and a line with no = stores its key
			// with an empty value.
			string[] _el = line.Split('=');
			if (_el.Length == 1)
			{
				config.put(_el[0].Trim().ToLower(), "");
			}
			else if (_el.Length >= 2)
			{
				string _value = "";
				for (int _j = 1; _j < _el.Length; _j++)
				{
					if (_j == 1)
						_value = _el[_j];
					else
						_value = _value + "=" + _el[_j];
				}
				config.put(_el[0].Trim().ToLower(), _value.Trim());
			}
			return true;
		}

		/// <summary>
		/// データファイルに保存　上書き保存
		/// </summary>
		/// <param name="filePath"></param>
		public void save(string filePath)
		{
			save(new System.IO.FileInfo(filePath));
		}

		/// <summary>
		/// 保存 上書き保存
		/// </summary>
		/// <param name="fileInfo"></param>
		public void save(System.IO.FileInfo fileInfo)
		{
			// The parent directory is created first, so saving into a new folder works.
			if (fileInfo.Directory.Exists == false) fileInfo.Directory.Create();
			string _filepath = fileInfo.FullName;
			try
			{
				// The whole rendering is written as UTF-8, replacing any existing file, while Load
				// reads with the Enccoding property.
				File.WriteAllText(_filepath, this.ConfigInfo(), Encoding.UTF8);
			}
			catch (Exception)
			{
				throw;
			}
		}







		/// <summary>
		/// 設定情報を改行区切りで返す
		/// </summary>
		/// <returns></returns>
		public string ConfigInfo()
		{
			return this.ConfigInfo("\r\n");
		}

		public IList<string> DumpConfigList()
		{
			var list = new List<string>();
			foreach (DictionaryEntry _d in this.parameters)
			{
				if (_d.Value is KConfig == false)
				{
					// An empty or non-string value writes just the key, matching a key-only source
					// line.
					string _line = $"{_d.Key}" + (string.IsNullOrEmpty(_d.Value as string) ? "" : $"={_d.Value}");
					list.Add(_line);
				}
			}

			// Output order follows Hashtable enumeration, not the order of the source file.
			foreach (DictionaryEntry _s in this.h_sections)
			{
				if (_s.Value is KConfig == true)
				{
					var secton_name = $"[{_s.Key}]";
					list.Add(secton_name);
					var sect_list = (_s.Value as KConfig).DumpConfigList();
					list.AddRange(sect_list);
				}
			}

			return list;
		}

		/// <summary>
		/// 設定情報を区切り文字で区切って返す
		/// </summary>
		/// <param name="sep">区切り文字</param>
		/// <returns></returns>
		public string ConfigInfo(string sep)
		{
			var _sb = new StringBuilder("");

			foreach (string _key in parameters.Keys)
			{
				object _obj = parameters[_key];
				if (_obj is KConfig == false)
				{
					// A byte[] value stored with put has no text form: only its key is written, as
					// DumpConfigList does.
					string _v = _obj as string;
					_sb.Append(_key);

					if (string.IsNullOrEmpty(_v) == false)
					{
						_sb.Append("=" + _v);
					}

					_sb.Append(sep);
				}
			}

			foreach (string _skey in this.h_sections.Keys)
			{
				object _obj = this.h_sections[_skey];
				if (_obj is KConfig == true)
				{
					KConfig _sconf = (KConfig)_obj;
					_sb.Append("[" + _skey + "]" + sep);
					// The section body comes from the parameterless overload, so its lines end
					// with \r\n whatever sep is.
					string _sectionInfo = _sconf.ConfigInfo();
					if (_sectionInfo != null)
						_sb.Append(_sectionInfo);
				}
			}

			return _sb.ToString();
		}

		/// <summary>
		/// パラメータアクセス
		/// </summary>
		/// <param name="key">キー値</param>
		/// <returns>Value</returns>
		public string this[string key]
		{
			get
			{
				// A missing key and a byte[] value both read as null.
				return parameters[key.ToLower()] as string;
			}
			set
			{
				// Removing first lets Add replace an existing key, since Hashtable.Add throws on a
				// duplicate.
				parameters.Remove(key.ToLower());
				parameters.Add(key.ToLower(), value);
			}
		}



		public System.Text.Encoding Enccoding { get; set; } = Encoding.Default;

		public System.Collections.Hashtable parameters { get; private set; } = new Hashtable();
		/// <summary>
		/// Every child that is created is kept here, including ones later replaced, but lookups and
		/// output use h_sections.
		/// </summary>
		private System.Collections.ArrayList sections { get; set; } = new System.Collections.ArrayList();
		private System.Collections.Hashtable h_sections { get; set; } = new Hashtable();



		/// <summary>
		/// パラメータを返す
		/// </summary>
		/// <param name="key">キー名</param>
		/// <param name="default_value">キーバリュー</param>
		/// <returns></returns>
		public string getParameter(string key, string default_value)
		{
			// The cast throws InvalidCastException if the key holds a byte[].
			string _ret = (string)parameters[key.ToLower()];
			if (_ret == null) return default_value;
			return _ret;
		}

		public int getParameterInt(string key, int default_value)
		{
			int _ret;
			// A missing key passes null, which TryParse rejects. For example, "42" gives 42, while
			// "4x" or no key gives default_value.
			if (Int32.TryParse((string)parameters[key.ToLower()], out _ret) == false) return default_value;
			return _ret;
		}

		public byte[] getParameterBytes(string key)
		{
			var ret = (byte[])parameters[key.ToLower()];
			return ret;
		}

		public bool getParameterBool(string key)
		{
			bool _ret;
			// Boolean.TryParse accepts "true" or "false" in any letter case, and anything else
			// gives false.
			if (Boolean.TryParse((string)parameters[key.ToLower()], out _ret) == false) return false;
			return _ret;
		}

		/// <summary>
		/// 指定されているかを返す
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public bool isSpecified(string key)
		{
			string _ret = (string)parameters[key.ToLower()];
			if (_ret == null) return false;

			// A key-only line stores "", which counts as specified. Only a missing key or "false"
			// in any case returns false, so "0" is specified.
			if ("false".Equals(_ret.ToLower())) return false;
			return true;
		}

		public void put(string key, string value)
		{
			parameters.Remove(key.ToLower());
			parameters.Add(key.ToLower(), value);
		}

		public void put(string key, int value)
		{
			this.put(key.ToLower(), value + "");
		}
		public void put(string key, long value)
		{
			this.put(key.ToLower(), value + "");
		}
		public void put(string key, byte[] value)
		{
			parameters.Remove(key.ToLower());
			parameters.Add(key.ToLower(), value);
		}

		public void put(string key, bool value)
		{
			// These lowercase words are what getParameterBool and isSpecified read back.
			if (value == true) { put(key.ToLower(), "true"); }
			else { put(key.ToLower(), "false"); }
		}

		public KConfig getSection(string name)
		{
			// The name is matched exactly as given, whereas Load and parse register names as
			// written and putSection lowercases them.
			return (KConfig)h_sections[name];

		}

		public void putSection(string key, KConfig value)
		{
			// Removing by key and by instance first keeps both collections free of duplicates
			// before adding.
			h_sections.Remove(key.ToLower());
			sections.Remove(value);

			h_sections.Add(key.ToLower(), value);
			sections.Add(value);
		}

	}
}
