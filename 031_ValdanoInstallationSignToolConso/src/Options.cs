/*
 * Defines the command-line verbs sign, verify, info, keyring-add and keyring-remove as option
 * classes for the CommandLine parser. Program passes all five verb types to ParseArguments, which
 * picks the class matching the verb in the arguments and fills its properties from the flags.
 * Every verb class inherits the optional keyring path from the shared base class. When a Required
 * option is missing, the parser reports an error instead of producing an instance, and Program
 * maps that to exit code 1.
 */
using System.ComponentModel;
using CommandLine;

namespace Valdano.Installation.SignTool.Console
{
    [Localizable(false)]
    internal class TcSignToolOptions
    {
        /// <summary>
        /// No Default is set, so this stays null when omitted; sign, verify and info then fall back
        /// to parameterless constructors, while keyring-add and keyring-remove pass the value on
        /// unchanged.
        /// </summary>
        [Option('k', "keyring", HelpText = "Alternative path to keyring. Default is current directory (Path to SignTool.exe)")]
        public string KeyringPath { get; set; }
    }

    [Verb("sign", HelpText = "Sign a patch package.")]
    internal class SignOptions : TcSignToolOptions
    {
        [Option('z', "zipPath", Required = true, HelpText = "Path to the zip-File which should be signed/verified.", Default = "")]
        public string ZipPath { get; set; }

        [Option('p', "privateKeyPath", Required = true, HelpText = "Path to the private key file (*.pfx).", Default = "")]
        public string PrivateKeyPath { get; set; }

        /// <summary>
        /// The short name 'Z' differs from the zip path's 'z' only by case, so on the command line
        /// -z gives the path and -Z gives the password.
        /// </summary>
        [Option('Z', "zipPassword", HelpText = "The password for the Zip-File.", Default = "")]
        public string ZipPassword { get; set; }
    }

    [Verb("verify", HelpText = "Verify a patch package with the given public keys in keyring.")]
    internal class VerifiyOptions : TcSignToolOptions
    {
        [Option('z', "zipPath", Required = true, HelpText = "Path to the zip-File which should be signed/verified.", Default = "")]
        public string ZipPath { get; set; }
        
        [Option('Z', "zipPassword", HelpText = "The password for the Zip-File.",Default = "")]
        public string ZipPassword { get; set; }
    }

    [Verb("info", HelpText = "Displays information about the KeyRing.")]
    internal class KeyRingInfoOptions : TcSignToolOptions
    { 
        /// <summary>
        /// With false, info prints one summary line per key; with true, it prints the full
        /// certificate fields for every Sub-CA and every signature certificate.
        /// </summary>
        [Option('d', "details", HelpText = "Display full details to all certificates", Default = false)]
        public bool FullDetails { get; set; }
    }

    [Verb("keyring-add", HelpText = "Modify the keyring: Add the certificate from the specified location. Be sure, that the full certificate chain is already valid.")]
    internal class AddKeyOptions : TcSignToolOptions
    {
        [Option('c', "certificate", Required = true, HelpText = "Path to the certificate file which should be added to the keyRing.", Default = "")]
        public string CertificatePath { get; set; }
    }

    [Verb("keyring-remove", HelpText = "Modify the keyring: Delete the public key with the specified name from the keyring.")]
    internal class DeleteKeyOptions : TcSignToolOptions{
        [Option('t', "thumbprint", Required = true, HelpText = "Thumbprint of the certificate which should be deleted from keyring.", Default = "")]
        public string Thumbprint { get; set; }
    }
}
