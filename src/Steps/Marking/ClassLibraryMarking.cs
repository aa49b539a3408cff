/*
 * Adds marking for two class-library cases. When CryptoConfig.CreateFromName in
 * System.Security.Cryptography is processed, it marks a fixed list of crypto types and their
 * default constructors under a tracer scope for that method, looking each type up by name in
 * mscorlib and then in System.Core. When System.Net.WebRequest from the System assembly is
 * processed, it inspects the type's static constructor. A call to ConfigurationManager.GetSection
 * there selects one dependency list, and its absence selects the other. Every type from the chosen
 * list that the context can find is marked along with all its methods.
 */
using System;
using System.Linq;
using System.Net;
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class ClassLibraryMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Namespace shared by the method filter, by the check on each typeof entry and by the
        /// lookup in each assembly.
        /// </summary>
        private const string s_CryptoNamespace = "System.Security.Cryptography";
        
        public ClassLibraryMarking(IMarkStepCallbacks callbacks) : base(callbacks) {}

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForWebRequest(type);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            DoAdditionalMethodProcessingForCrypto(method);
        }

        private void DoAdditionalMethodProcessingForCrypto(MethodDefinition method)
        {
            // Namespace, declaring type name and method name must all match; any other method
            // returns at once.
            if (method.DeclaringType.Namespace != s_CryptoNamespace ||
                method.DeclaringType.Name != "CryptoConfig" ||
                method.Name != "CreateFromName")
                return;

            // Tracer scope pushed for this method and released when the using block ends.
            using (Tracer.PushScoped(method))
            {
                // Each typeof entry is checked for its namespace and then reduced to its simple
                // name, so the lookup happens in the linked assemblies rather than in the running
                // runtime.
                MarkCryptoType(typeof(System.Security.Cryptography.DSACryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureDeformatter));
                MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureFormatter));
                // Given as strings, these entries are looked up by name only, with no namespace
                // check.
                MarkCryptoType("DSASignatureDescription");
                MarkCryptoType(typeof(System.Security.Cryptography.DESCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACMD5));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACRIPEMD160));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA1));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA256));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA384));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA512));
                MarkCryptoType(typeof(System.Security.Cryptography.MACTripleDES));
                MarkCryptoType(typeof(System.Security.Cryptography.MD5CryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RC2CryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RijndaelManaged));
                MarkCryptoType(typeof(System.Security.Cryptography.RIPEMD160Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.RNGCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RSACryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureDeformatter));
                MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureFormatter));
                MarkCryptoType("RSAPKCS1SHA1SignatureDescription");
                MarkCryptoType(typeof(System.Security.Cryptography.SHA1CryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA384Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA512Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.TripleDESCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.AesManaged));
                MarkCryptoType(typeof(System.Security.Cryptography.AesCryptoServiceProvider));
            }
        }

        private void DoAdditionalTypeProcessingForWebRequest(TypeDefinition type)
        {
            // Matched by full name; the assembly check below then rejects same-named types from
            // other assemblies.
            if (type.FullName != "System.Net.WebRequest")
                return;

            // Only apply this logic to System.dll.
            if (type.Module.Assembly.Name.Name != "System")
                return;

            // A type with no static constructor is skipped without marking anything.
            var staticCtor = type.Methods.SingleOrDefault(m => m.IsConstructor && m.IsStatic);
            if (staticCtor == null)
                return;

            // A GetSection call anywhere in the static constructor body selects Net20Profile, and
            // any other body selects UnityProfile.
            var dependencies = staticCtor.Body.Instructions.Any(IsGetSectionInvocation) ? WebRequestDependencies.Net20Profile : WebRequestDependencies.UnityProfile;
            
            // Names the context cannot resolve to a type are skipped without error.
            foreach (var typeDefinition in dependencies.Select(t => Context.GetType(t)).Where(typeDefinition => typeDefinition != null))
            {
                MarkType(typeDefinition);
                MarkMethods(typeDefinition);
            }
        }

        /// <summary>
        /// If the type is missing from both assemblies, nothing is marked and no error is raised.
        /// </summary>
        private void MarkCryptoType(string typeName)
        {
            // The type may be found either in mscorlib or in System.Core.
            TypeDefinition type = FindCryptoTypeInAssembly(typeName, "mscorlib");
            if (type == null)
                type = FindCryptoTypeInAssembly(typeName, "System.Core");
            if (type == null)
                return;

            MarkType(type);
            // The parameterless constructor is marked in addition to the type.
            MarkDefaultConstructor(type);
        }

        /// <summary>
        /// Finds the assembly by simple name among the context's assemblies and returns null when
        /// it is absent; SingleOrDefault throws if two assemblies share that name.
        /// </summary>
        private TypeDefinition FindCryptoTypeInAssembly(string typeName, string assemblyName)
        {
            AssemblyDefinition crypto = Context.GetAssemblies().SingleOrDefault(a => a.Name.Name == assemblyName);
            if (crypto == null)
                return null;
            return crypto.MainModule.GetType(s_CryptoNamespace, typeName);
        }

        private void MarkCryptoType(Type type)
        {
            // Only the simple name is passed on and the namespace is supplied again at lookup, so
            // a type from any other namespace throws here instead.
            if (type.Namespace != s_CryptoNamespace)
                throw new Exception("Unexpected security type: " + type);

            MarkCryptoType(type.Name);
        }

        /// <summary>
        /// True only for an instruction whose operand is a method reference named GetSection
        /// declared on System.Configuration.ConfigurationManager; overloads are not told apart.
        /// </summary>
        private static bool IsGetSectionInvocation(Mono.Cecil.Cil.Instruction i)
        {
            var mr = i.Operand as MethodReference;
            if (mr == null)
                return false;

            if (mr.Name != "GetSection")
                return false;

            if (mr.DeclaringType.FullName != "System.Configuration.ConfigurationManager")
                return false;

            return true;
        }
    }
}
