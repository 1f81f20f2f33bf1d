using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using Xunit;

namespace Calbevia.Tests
{
    /// <summary>
    /// Compiles test assemblies from C# source
    /// </summary>
    internal static class Compiler
    {
        /// <summary>
        /// Compiles the source into the output file, signed with the key file when one is given; a reference is taken from the tests' folder when it is there
        /// </summary>
        public static void Compile(string strSource, string strOutput, string strKeyFile, params string[] astrReferences)
        {
            // A reference name is used as a path in the tests' folder only when that file exists.
            // Otherwise it is passed through as given, for assemblies such as System.dll.
            var astrPaths = astrReferences.Select(r => File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, r)) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, r) : r).ToArray();
            // A null key file leaves CompilerOptions null, so the assembly is built unsigned.
            var oParameters = new CompilerParameters(astrPaths, strOutput) { CompilerOptions = strKeyFile == null ? null : $"-keyfile:\"{strKeyFile}\"" };
            var oResults = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(oParameters, strSource);
            // Every error text goes into the failure message, so a failed compile shows why.
            Assert.False(oResults.Errors.HasErrors, string.Join("; ", oResults.Errors.Cast<CompilerError>().Select(e => e.ErrorText)));
        }
    }
}
