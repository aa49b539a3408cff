// Stand-in for the Mono linker's API (Mono.Linker): written from AlreTro's call sites.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Mono.Cecil;

namespace Mono.Linker
{
	public class Tracer
	{
		private readonly LinkContext _context;
		private readonly Stack<object> _stack = new Stack<object>();
		private readonly List<KeyValuePair<string, string>> _edges = new List<KeyValuePair<string, string>>();
		private readonly HashSet<KeyValuePair<string, string>> _seen = new HashSet<KeyValuePair<string, string>>();
		private bool _started;
		private bool _dirty;
		private string _dependenciesFileName;

		public Tracer(LinkContext context)
		{
			_context = context;
		}

		// A step that reads the file mid-run (the report) asks for its name first, so the edges so far are written then.
		public string DependenciesFileName
		{
			get
			{
				Save();
				return _dependenciesFileName;
			}
			set { _dependenciesFileName = value; }
		}

		public void Start()
		{
			if (_dependenciesFileName == null)
				_dependenciesFileName = Path.Combine(_context.OutputDirectory, "linker-dependencies.xml.gz");
			_started = true;
			_dirty = true;
		}

		public void Push(object o, bool addDependency = true)
		{
			if (addDependency)
				AddDependency(o);
			_stack.Push(o);
		}

		public void Pop()
		{
			_stack.Pop();
		}

		public void AddDependency(object o)
		{
			if (!_started || _stack.Count == 0)
				return;
			var edge = new KeyValuePair<string, string>(Name(_stack.Peek()), Name(o));
			if (_seen.Add(edge))
			{
				_edges.Add(edge);
				_dirty = true;
			}
		}

		public void Finish()
		{
			Save();
			_started = false;
		}

		private void Save()
		{
			if (!_started || !_dirty)
				return;
			_dirty = false;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dependenciesFileName)));
			using (Stream file = File.Create(_dependenciesFileName))
			using (var stream = _dependenciesFileName.EndsWith(".gz") ? new GZipStream(file, CompressionMode.Compress) : file)
			using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
			{
				writer.WriteStartElement("dependencies");
				foreach (var edge in _edges)
				{
					writer.WriteStartElement("edge");
					writer.WriteAttributeString("b", edge.Key);
					writer.WriteAttributeString("e", edge.Value);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}

		private static string Name(object o)
		{
			var provider = o as IMetadataTokenProvider;
			return provider != null ? provider.MetadataToken.TokenType + ":" + o : System.Convert.ToString(o);
		}
	}
}
