/*
 * Extends XML descriptor resolution with Unity attributes. On assembly entries,
 * ignoreIfUnreferenced postpones the entry until references are loaded and ignoreIfMissing
 * tolerates absent assemblies. The windowsruntime attribute applies to assembly names, and stub on
 * a method entry records a stub action instead of normal handling. Three constructors cover a file
 * on disk, a parsed document with a force-include flag, and an embedded resource. After its first
 * run, the step can add itself to the pipeline after LoadReferencesStep, so ProcessAssemblies runs
 * again with the deferral flag already set.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Resolution
{
#pragma warning disable 1591
    public class UnityResolveFromXmlStep : ResolveFromXmlStep
    {
        /// <summary>
        /// Set only by the file constructor. It stays null otherwise, which selects the error
        /// message that names no link file.
        /// </summary>
        private string _file;
        /// <summary>
        /// When true, ignoreIfUnreferenced is disregarded and every assembly entry is processed on
        /// the first run.
        /// </summary>
        private bool _forceIncludeEvenIfUnreferenced;
        /// <summary>
        /// Becomes true once the step has queued itself to run again. From then on,
        /// ignoreIfUnreferenced entries are processed only if the context already holds their
        /// assembly.
        /// </summary>
        private bool _processingWasDeferred;

        public UnityResolveFromXmlStep(string file) : base(LoadDocument(file), file)
        {
            _file = file;
        }

        public UnityResolveFromXmlStep(XPathDocument document, string xmlDocumentLocation, bool forceInclude) : base(document, xmlDocumentLocation)
        {
            _forceIncludeEvenIfUnreferenced = forceInclude;
        }

        public UnityResolveFromXmlStep(XPathDocument document, string resourceName, AssemblyDefinition resourceAssembly) : base(document, resourceName, resourceAssembly, $"{resourceAssembly.Name.Name} Resource: {resourceName}")
        {
        }

        private static XPathDocument LoadDocument(string file)
        {
            // DTDs are ignored and no resolver is set, so loading the file fetches no external DTD
            // or entity.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var reader = XmlReader.Create(file, settings))
                return new XPathDocument(reader);
        }

        public UnityLinkContext Context => (UnityLinkContext)base.Context;
        public UnityAnnotationStore Annotations => Context.Annotations;
        protected override void ProcessAssemblies(LinkContext context, XPathNodeIterator iterator)
        {
            while (iterator.MoveNext())
            {
                var assemblyName = GetAssemblyName(iterator.Current);
                try
                {
                    // The first ignoreIfUnreferenced entry in the first run queues this step after
                    // LoadReferencesStep and is skipped. Any later such entry, in this run or the
                    // rerun, goes on to the HasAssembly check.
                    if (!_forceIncludeEvenIfUnreferenced && GetIgnoreIfUnreferenced(iterator.Current))
                    {
                        if (!_processingWasDeferred)
                        {
                            Context.Pipeline.AddStepAfter(typeof(LoadReferencesStep), this);
                            _processingWasDeferred = true;
                            continue;
                        }
                        // An assembly that is not loaded is skipped quietly rather than resolved,
                        // so unreferenced assemblies are never pulled in by this entry.
                        if (!Context.HasAssembly(assemblyName.Name))
                            continue;
                    }

                    var assembly = GetAssembly(context, assemblyName);
                    if (assembly != null)
                        ProcessAssembly(assembly, iterator);
                }
                catch (AssemblyResolutionException ex)
                {
                    // With ignoreIfMissing set, a missing assembly drops only this entry, and the
                    // loop continues with the next one.
                    if (!GetIgnoreIfMissing(iterator.Current))
                    {
                        throw new XmlResolutionException(_file != null
                                ? $"Unable to find the file for the assembly named '{assemblyName}' specified in link file '{_file}'. Should this assembly be in the project? Use the 'ignoreIfMissing=\"1\"' attribute if this assembly may not always exist."
                                : $"Unable to find the file for the assembly named '{assemblyName}'. Should this assembly be in the project? Use the 'ignoreIfMissing=\"1\"' attribute if this assembly may not always exist.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// XML attribute names read from descriptor entries in addition to the base step's
        /// attributes.
        /// </summary>
        private static readonly string _windowsruntime = "windowsruntime";
        private static readonly string _ignoreIfMissing = "ignoreIfMissing";
        private static readonly string _ignoreIfUnreferenced = "ignoreIfUnreferenced";

        private static bool GetIgnoreIfMissing(XPathNavigator nav)
        {
            return ParseBoolAttributeValue(GetAttribute(nav, _ignoreIfMissing));
        }

        private static bool GetIgnoreIfUnreferenced(XPathNavigator nav)
        {
            return ParseBoolAttributeValue(GetAttribute(nav, _ignoreIfUnreferenced));
        }

        private static readonly string _stub = "stub";

        protected override void ProcessMethod(TypeDefinition type, XPathNodeIterator iterator)
        {
            string stubValue = GetAttribute(iterator.Current, _stub);
            // The stub value is parsed by StubAction name, ignoring case, and a missing or empty
            // value means None. An unknown name makes Enum.Parse throw, which stops processing of
            // the descriptor.
            StubAction stub = string.IsNullOrEmpty(stubValue) ? StubAction.None : (StubAction)Enum.Parse(typeof(StubAction), stubValue, true);
            if (stub == StubAction.None)
            {
                base.ProcessMethod(type, iterator);
                return;
            }

            ProcessStubbedMethod(type, iterator, stub);
        }

        /// <summary>
        /// A signature and a name can both apply on one entry. The signature picks one method or
        /// records an unresolved marker, while the name stubs every method of that name. For
        /// example, name="Foo" stubs both Foo() and Foo(int).
        /// </summary>
        private void ProcessStubbedMethod(TypeDefinition type, XPathNodeIterator iterator, StubAction stub)
        {
            string signature = GetSignature(iterator.Current);
            if (!string.IsNullOrEmpty(signature))
            {
                var method = GetMethod(type, signature);
                if (method != null)
                    Annotations.SetStubbed(method, stub);
                else
                    AddUnresolveMarker($"T: {type}; M: {signature}");
            }

            string name = GetAttribute(iterator.Current, "name");
            if (!string.IsNullOrEmpty(name) && type.HasMethods)
            {
                foreach (var method in type.Methods)
                {
                    if (method.Name == name)
                        Annotations.SetStubbed(method, stub);
                }
            }
        }

        protected override AssemblyNameReference GetAssemblyName(XPathNavigator nav)
        {
            var assemblyName = base.GetAssemblyName(nav);
            // A missing windowsruntime attribute parses as false, so ordinary assembly names are
            // unaffected.
            assemblyName.IsWindowsRuntime = ParseBoolAttributeValue(GetAttribute(nav, _windowsruntime));

            return assemblyName;
        }

        public override string ToString()
        {
            return "Unity" + base.ToString();
        }

        /// <summary>
        /// Traced values: null or "" gives false, and "TRUE" gives true. "0" gives false, while "2"
        /// or "-1" give true through the integer parse. "False" gives false through bool.TryParse.
        /// "yes" throws ArgumentException.
        /// </summary>
        private static bool ParseBoolAttributeValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            if (string.Equals(value, "true", StringComparison.CurrentCultureIgnoreCase))
                return true;

            int result;
            if (int.TryParse(value, out result))
                return result != 0;

            bool boolResult;
            if (bool.TryParse(value, out boolResult))
                return boolResult;

            throw new ArgumentException("Unable to parse bool value from : `" + value + "`");
        }
    }
#pragma warning restore 1591
}
