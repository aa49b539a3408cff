/*
 * When reporting is enabled, writes three artifacts into the diagnostics output directory: an HTML
 * page for browsing the tracer's dependency report, KeptAttributes.log listing attribute types
 * left in linked assemblies, and Modifications.log when any feature is enabled. The HTML step runs
 * first. If the dependency file is gzip-compressed, it is expanded to a sibling file, because the
 * page loads the report as plain XML by bare file name. The modification log combines per-assembly
 * edit records from the modification tracker with a tally of pass results per processed method.
 */
using Mono.Cecil;
using Mono.Linker;
using NiceIO;
using System.Linq;
using Unity.IL2CPP;
using System.IO;
using System.IO.Compression;
using Unity.IL2CPP.Common;
using AlreTro.Modification;
using AlreTro.Modification.Stats;

namespace AlreTro.Steps.Diagnostic.Reports
{
		public class ReportGenerationStep : BaseUnityStep
		{
				/// <summary>
				/// The compressed, decompressed and HTML names all derive from this base, e.g.
				/// "linkreport.xml.gz".
				/// </summary>
				public const string ReportFileNameNoExtension = "linkreport";
				public const string CompressedReportFileName = ReportFileNameNoExtension + ".xml.gz";
				public const string DecompressedReportFileName = ReportFileNameNoExtension + ".xml";
				public const string HtmlReportFileName = ReportFileNameNoExtension + ".html";
				
				protected override void Process()
				{
					if (!LinkerOptions.EnableReport)
						return;
					
					// Created first, since all three writers below open files directly inside it.
					Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();
					
					WriteHtmlReport();
					WriteAttributeLog();
					WriteModificationReport();
				}

				private void WriteModificationReport()
				{
					// With no feature enabled nothing is written and no Modifications.log is
					// created.
					if (!Context.Features.AnyEnabled)
						return;
					
					using (var tw = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("Modifications.log")))
					{
						tw.WriteLine("---------------------------------------------------");
						tw.WriteLine("All Assemblies");
						tw.WriteLine("---------------------------------------------------");
						tw.WriteLine("Summary:");
						// The summary total comes from the tracker across all assemblies, ahead of
						// the per-assembly breakdown.
						tw.WriteLine($"  Net Instructions Removed = {Context.ModificationTracker.CalculateNetInstructionsRemoved(true)}");
						tw.WriteLine("---------------------------------------------------");
						
						foreach (var assembly in Context.GetAssemblies().ToSortedCollection())
						{
							// Assemblies whose action disallows body modification, or that have no
							// edit record at all, get no section.
							if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, assembly))
								continue;
							
							var edits = Context.ModificationTracker.EditsInAssembly(assembly);
							if (edits == null)
								continue;
							
							tw.WriteLine("----------------------------");
							tw.WriteLine(assembly.Name.Name);
							tw.WriteLine("----------------------------");
							foreach (var methodEditsEntry in edits.ItemsSortedByKey())
							{
								var method = methodEditsEntry.Key;
								// An unmarked method's edits are listed only in no-sweep mode;
								// otherwise they are skipped.
								if (!Context.Annotations.IsMarked(method) && !Context.NoSweepMode)
									continue;
								
								tw.WriteLine(method.FullName);
								foreach (var edit in methodEditsEntry.Value)
								{
									tw.WriteLine(edit.FormatForLogging());
								}
							}
						}


						tw.WriteLine("---------------------------------------------------");
						tw.WriteLine("Processed Methods");
						tw.WriteLine("---------------------------------------------------");
						
						// OrderBy followed by Reverse lists methods with the most pass results
						// first; ties come out in reverse of their order in the tracker.
						foreach (var processingResult in Context.ModificationTracker.GetProcessingResults().OrderBy(p => p.Value.Count).Reverse())
						{
							int waitingCount = processingResult.Value.Count(item => item == PassResult.WaitingOnDependencies);
							int modifiedCount = processingResult.Value.Count(item => item == PassResult.Modified);
							int noneCount = processingResult.Value.Count(item => item == PassResult.NoneAvailable);
							
							// Example: results Modified, Modified, WaitingOnDependencies print "3
							// (W:1 M:2 N:0)" followed by the method's full name; W, M and N count
							// only those three values.
							tw.WriteLine($"{processingResult.Value.Count} (W:{waitingCount} M:{modifiedCount} N:{noneCount}) {processingResult.Key.FullName}");
						}
					}
				}

				private void WriteAttributeLog()
				{
					using (var tw = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("KeptAttributes.log")))
					{
						foreach (var a in Context.GetAssemblies().ToSortedCollection())
						{
							// Only assemblies with the Link action are listed.
							if (Context.Annotations.GetAction(a) != AssemblyAction.Link)
								continue;
							
							tw.WriteLine("----------------------------");
							tw.WriteLine(a.Name.Name);
							tw.WriteLine("----------------------------");
							// Attribute types are collected from the types the assembly defines
							// and sorted so the log order is stable; an empty set prints a
							// placeholder line instead.
							var attributes = a.AllDefinedTypes().Where(t => t.IsAttribute()).ToSortedCollection();
							if (attributes.Count == 0)
							{
								tw.WriteLine("No attributes remaining");
							}
							else
							{
								foreach (TypeDefinition attribute in attributes)
								{
									tw.WriteLine(attribute.FullName);
								}
							}
						}
					}
				}

				private void WriteHtmlReport()
				{
					// The tracer's dependency file name decides both where the report is read from
					// and whether decompression is needed.
					var compressedReportPath = Tracer.DependenciesFileName.ToNPath();

					var reportPath = compressedReportPath;
					// For "linkreport.xml.gz" the extension is ".gz", so reportPath becomes
					// "linkreport.xml" in the same folder; any other extension uses the file
					// unchanged and is not checked for existence here.
					if (Path.GetExtension(compressedReportPath) == ".gz")
					{
						reportPath = compressedReportPath.Parent.Combine(compressedReportPath.FileNameWithoutExtension);
						if (!File.Exists(compressedReportPath))
							throw new FileNotFoundException($"Expected the compressed report file to exist at {compressedReportPath}");
					
						// If the file was located as linkreport.xml.gz, then create a *temporary* decompressed report file because
						// the html report is dependent on the uncompressed version of the file.  Next to the compressed report
						// is fine as we are *not* going to be overwriting a previous file in that case.  If the file was not
						// compressed, then use the file as is.
						using (var stream = File.OpenRead(compressedReportPath.ToString()))
						using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
						using (var reader = new StreamReader(gzip))
						using (var writer = new StreamWriter(reportPath.ToString()))
							writer.Write(reader.ReadToEnd());
					}

					// Only the file name goes into the page, so the browser requests the report
					// relative to wherever the HTML file is opened from.
					WriteHtmlTo(Context.DiagnosticsOutputDirectory.Combine(HtmlReportFileName), reportPath.FileName);

				}

				/// <summary>
				/// Produces a static page whose only varying part is reportFileName, spliced
				/// verbatim into the string literal of its $.get call.
				/// </summary>
				private static void WriteHtmlTo(string outputPath, string reportFileName)
				{
					using (var tw = new StreamWriter(outputPath))
					{
						// On load the script fetches the XML and, for each edge element, adds
						// attribute b to usedBy[e] and e to requires[b]; size elements map a node
						// name to a code size shown in parentheses in labels. Search offers at
						// most 20 matches. ShowDeps places the chosen node's users in a row above
						// at y -200 and its requirements below at y 200, each row held by hidden
						// edges to a hidden anchor, and passes only the first 40 nodes to the
						// graph. Double-clicking a node, or a hash change seen by a 100 ms poll,
						// redraws around that node.
						string script = @"<!DOCTYPE html>
<html lang=""en-us"">
  <head>
    <meta charset=""utf-8"">
    <meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"">
    <title>Linkreport</title>
    <script src=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.js""></script>
    <script src=""https://code.jquery.com/jquery-1.12.4.js""></script>
    <script src=""https://code.jquery.com/ui/1.12.1/jquery-ui.js""></script>
    <link href=""https://cdnjs.cloudflare.com/ajax/libs/vis/4.19.1/vis.min.css"" rel=""stylesheet"" type=""text/css"" />
    <style type=""text/css"">
      #mygraph {
        width: 100%;
        height: calc(100% - 20px);
      }
      #searchNode {
        width: 400px;
      }
      html, body{
        height:100%;
        overflow:hidden;
      }
    </style>
    <script>
      usedBy = {};
      requires = {};
      allNodes = new Set();
      sizes = {};
      $.get(""" + reportFileName + @""",function(data){
        xmlDoc = data;
        dependencies = xmlDoc.getElementsByTagName(""dependencies"")[0];
        edges = dependencies.getElementsByTagName(""edge"");
        for (var i = 0; i < edges.length; i++)
        {
          edge = edges[i];
          e = edge.getAttribute(""e"");
          b = edge.getAttribute(""b"");
          if (typeof usedBy[e] === 'undefined')
            usedBy[e] = new Set();
          if (typeof requires[b] === 'undefined')
            requires[b] = new Set();
          usedBy[e].add(b);
          requires[b].add(e);
          allNodes.add(e);
          allNodes.add(b);
        }
        sizeNodes = dependencies.getElementsByTagName(""size"");
        for (var i = 0; i < sizeNodes.length; i++)
          sizes[sizeNodes[i].getAttribute(""node"")] = sizeNodes[i].getAttribute(""code"");

        allNodesArray = [...allNodes];
        $( ""#searchNode"" ).autocomplete({
          source: function(request, response) {
            var results = $.ui.autocomplete.filter(allNodesArray, request.term);
            response(results.slice(0, 20));
          },
          select: function(e, ui) {
            ShowDeps(ui.item.value);
          }
        });
      });
      function labelFor(label)
      {
        if (typeof sizes[label] !== 'undefined')
          label += "" ("" + sizes[label] + "")"";
        return label;
      }
      function ShowDeps(nodeName)
      {
        index = 0;
        nodes = [];
        edges = [];
        nodes.push({id: index++, label: labelFor(nodeName), nodeName: nodeName, y: 0, mass: 100, color: {background:'#9090ff', border:'#000000'}});
        nodes.push({id: index++, y: -200, hidden: true});
        nodes.push({id: index++, y: 200, hidden: true});
        if (typeof usedBy[nodeName] !== 'undefined')
        {
          for(let u of usedBy[nodeName])
          {
            edges.push({from: 0, to: index, arrows:'from'});
            edges.push({from: 1, to: index, hidden: true});
            if (typeof usedBy[u] !== 'undefined')
              nodes.push({id: index++, label: labelFor(u), nodeName: u, y: -200, color: {background:'#ff9090', border:'#000000'}});
            else
              nodes.push({id: index++, label: labelFor(u), nodeName: u, y: -200, color: {background:'#c05050', border:'#000000'}});
          }
        }
        if (typeof requires[nodeName] !== 'undefined')
        {
          for(let u of requires[nodeName])
          {
            edges.push({from: 0, to: index, arrows:'to'});
            edges.push({from: 2, to: index, hidden: true});
            nodes.push({id: index++, label: labelFor(u), nodeName: u, y: 200, color: {background:'#90ff90', border:'#000000'}});
          }
        }
        var container = document.getElementById('mygraph');
        var data = {
          nodes: nodes.slice(0, 40),
          edges: edges
        };
        var options = {
          nodes: {
              shape: 'box',
              shadow:true
          },
          edges: {
            shadow:true
          }
        };
        var network = new vis.Network(container, data, options);
        network.on(""doubleClick"", function (params) {
            if (params.nodes.length > 0)
              ShowDeps(nodes[params.nodes[0]].nodeName);
        });
        document.getElementById(""searchNode"").value = nodeName;
        window.location.hash = ""#""+nodeName;
      }
      var hash = window.location.hash;
      setInterval(function(){
          if (window.location.hash != hash) {
              hash = window.location.hash;
              ShowDeps(unescape(window.location.hash.substring(1)));
          }
      }, 100);
    </script>
  </head>
  <body>
    Node: <input type=""text"" id=""searchNode"">
    <br>
    <div id=""mygraph""></div>
  </body>
</html>";
						// The whole page is written in one call, replacing any earlier HTML report
						// at the output path.
						tw.Write(script);
					}
				}
		}
}
