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

		public Tracer(LinkContext context)
		{
			_context = context;
		}

		public string DependenciesFileName { get; set; }

		public void Start()
		{
			if (DependenciesFileName == null)
				DependenciesFileName = Path.Combine(_context.OutputDirectory, "linker-dependencies.xml.gz");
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

		// Rewrites the file when edges were added, so steps that read it mid-run find a complete document.
		internal void Save()
		{
			if (!_started || !_dirty)
				return;
			_dirty = false;
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DependenciesFileName)));
			using (Stream file = File.Create(DependenciesFileName))
			using (var stream = DependenciesFileName.EndsWith(".gz") ? new GZipStream(file, CompressionMode.Compress) : file)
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
