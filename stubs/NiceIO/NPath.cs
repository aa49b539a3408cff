// Stand-in for NiceIO's NPath (Unity's path library): written from AlreTro's call sites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
	public class NPath
	{
		static readonly char[] Separators = { '/', '\\' };

		readonly string _path;

		public NPath(string path)
		{
			var trimmed = path.TrimEnd(Separators);
			_path = trimmed.Length == 0 && path.Length > 0 ? path.Substring(0, 1) : trimmed;
		}

		public static NPath SystemTemp => new NPath(Path.GetTempPath());

		public static implicit operator string(NPath path)
		{
			return path._path;
		}

		public override string ToString()
		{
			return _path;
		}

		public NPath Combine(params string[] append)
		{
			return new NPath(Path.Combine(new[] { _path }.Concat(append).ToArray()));
		}

		public NPath Parent
		{
			get
			{
				var parent = Path.GetDirectoryName(_path);
				return new NPath(string.IsNullOrEmpty(parent) ? "." : parent);
			}
		}

		public string FileName => Path.GetFileName(_path);

		public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(_path);

		public string ExtensionWithDot => Path.GetExtension(_path);

		public bool IsRelative => !Path.IsPathRooted(_path);

		public int Depth => Components.Length;

		string[] Components => _path.Split(Separators, StringSplitOptions.RemoveEmptyEntries);

		public IEnumerable<NPath> Files(bool recurse = false)
		{
			return Files("*", recurse);
		}

		public IEnumerable<NPath> Files(string filter, bool recurse = false)
		{
			return Directory.GetFiles(_path, filter, Option(recurse)).Select(f => new NPath(f));
		}

		public IEnumerable<NPath> Directories(bool recurse = false)
		{
			return Directory.GetDirectories(_path, "*", Option(recurse)).Select(d => new NPath(d));
		}

		static SearchOption Option(bool recurse)
		{
			return recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
		}

		public bool Exists()
		{
			return FileExists() || DirectoryExists();
		}

		public bool FileExists()
		{
			return File.Exists(_path);
		}

		public bool DirectoryExists()
		{
			return Directory.Exists(_path);
		}

		public NPath MakeAbsolute()
		{
			return new NPath(Path.GetFullPath(_path));
		}

		public NPath DeleteIfExists()
		{
			if (FileExists())
				File.Delete(_path);
			else if (DirectoryExists())
				Directory.Delete(_path, true);
			return this;
		}

		// Leaves this directory existing and empty.
		public NPath DeleteContents()
		{
			EnsureDirectoryExists();
			foreach (var file in Files())
				File.Delete(file);
			foreach (var dir in Directories())
				Directory.Delete(dir, true);
			return this;
		}

		public NPath EnsureDirectoryExists()
		{
			Directory.CreateDirectory(_path);
			return this;
		}

		public NPath EnsureParentDirectoryExists()
		{
			Parent.EnsureDirectoryExists();
			return this;
		}

		// Copies a file or a whole directory to dest, or into dest when dest is an existing directory; returns the copy.
		public NPath Copy(NPath dest)
		{
			return CopyTo(dest.DirectoryExists() ? dest.Combine(FileName) : dest);
		}

		NPath CopyTo(NPath dest)
		{
			if (FileExists())
			{
				dest.EnsureParentDirectoryExists();
				File.Copy(_path, dest, true);
				return dest;
			}

			dest.EnsureDirectoryExists();
			foreach (var file in Files())
				file.CopyTo(dest.Combine(file.FileName));
			foreach (var dir in Directories())
				dir.CopyTo(dest.Combine(dir.FileName));
			return dest;
		}

		public NPath RelativeTo(NPath path)
		{
			var mine = MakeAbsolute().Components;
			var theirs = path.MakeAbsolute().Components;
			var common = 0;
			while (common < mine.Length && common < theirs.Length && mine[common] == theirs[common])
				common++;
			var parts = Enumerable.Repeat("..", theirs.Length - common).Concat(mine.Skip(common)).ToArray();
			return new NPath(parts.Length == 0 ? "." : Path.Combine(parts));
		}

		public NPath WriteAllText(string contents)
		{
			EnsureParentDirectoryExists();
			File.WriteAllText(_path, contents);
			return this;
		}

		public NPath WriteAllLines(string[] contents)
		{
			EnsureParentDirectoryExists();
			File.WriteAllLines(_path, contents);
			return this;
		}
	}
}
