namespace BravoTro.Installation;

/// <summary>
/// A Zip package is extracted into the component folder; an Executable package is the single
/// support executable.
/// </summary>
public enum PackageFormat { Zip, Executable }
