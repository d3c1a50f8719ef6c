using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

#pragma warning disable IDE1006 // Naming Styles

/// <summary>
/// Подготовленные данные сборки для свойств <see cref="System.Reflection.AssemblyInformationalVersionAttribute"/>,
/// <see cref="System.Reflection.AssemblyFileVersionAttribute"/>, <see cref="System.Reflection.AssemblyVersionAttribute"/>, и др.
/// сгенерированные по шаблону из Nerdbank.GitVersioning.
/// </summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.139.59561")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The following information was included with the assembly
    /// Name of this assembly, which is the same as <see cref="System.Reflection.AssemblyName.Name"/>.
    /// </summary>
    internal const string AssemblyName = "Brarovo.Front.Api.TelCellPaymentPlugin";

    /// <summary>
    /// The informational version number for this assembly.
    /// </summary>
    internal const string AssemblyInformationalVersion = "2.1.14+75de68a729";

    /// <summary>
    /// The file version number for this assembly.
    /// </summary>
    internal const string AssemblyFileVersion = "2.1.14.30174";

    /// <summary>
    /// The version number for this assembly.
    /// </summary>
    internal const string AssemblyVersion = "2.1.0.0";

    /// <summary>
    /// The full Git commit ID for the last Git commit that seems to have influenced the version of this project.
    /// </summary>
    internal const string GitCommitId = "75de68a729a8a2a793849fa3733cac9a8d425cfc";

    /// <summary>
    /// The date in UTC of the Git commit specified by <see cref="GitCommitId"/>.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(638676301650000000L, DateTimeKind.Utc);

    /// <summary>
    /// Gets a value indicating whether this is a prerelease build.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// Gets a value indicating whether this is a public release build.
    /// </summary>
    /// <remarks>
    /// By SemVer 2.0, this flag is the complement of <see cref="IsPrerelease"/>.
    /// It is internal because if someone were to happen to enable NBGV for a package that ends with a prerelease tag,
    /// it would be very surprising to external users to see this flag return <c>true</c>.
    /// </remarks>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// Gets the configuration (Debug or Release or a custom configuration) with which the assembly was built.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The name of the project for which version data was collected.
    /// The MSBuild project property is $(RootNamespace).
    /// </summary>
    internal const string RootNamespace = "Brarovo.Front.Api.TelCellPaymentPlugin";

    /// <summary>
    /// The title of the assembly being built, whose MSBuild property is $(AssemblyTitle).
    /// </summary>
    internal const string AssemblyTitle = "Brarovo.Front.Api.TelCellPaymentPlugin";
}
