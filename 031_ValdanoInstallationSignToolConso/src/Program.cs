/*
 * Runs the console signing tool. It moves the working directory to the executable's folder, prints
 * the file version, and lets the CommandLine parser turn the arguments into one verb object, which
 * MapResult sends to the matching Run handler. Each handler's integer result is printed and
 * becomes the process exit code. The handlers check the paths they need, build a keyring with a
 * TcX509Validator when a keyring path is given (otherwise a default instance), and then hand the
 * work to the sign tool or the keyring. Signing loads the pfx with an empty password first and
 * only prompts for a masked password when that attempt fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using CommandLine;

namespace Valdano.Installation.SignTool.Console
{
    public class Program
    {
        public static int Main(string[] args)
        {
            // This must run before any path checks, so relative zip, pfx and certificate paths are
            // resolved against the executable's directory and not the directory the shell was in.
            SetCwdToAssemblyDirectory();
            var fileInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            System.Console.WriteLine($"VALDANO SignTool version {fileInfo.FileVersion}");


            // ReSharper disable once SuggestVarOrType_Elsewhere
            int returnValue =
                Parser.Default.ParseArguments<
                    SignOptions, VerifiyOptions, AddKeyOptions, DeleteKeyOptions, KeyRingInfoOptions>(args)
                    .MapResult(
                        (SignOptions opts) => RunSign(opts),
                        (VerifiyOptions opts) => RunVerify(opts),
                        (AddKeyOptions opts) => RunAddKeyToKeyring(opts),
                        (DeleteKeyOptions opts) => RunDeleteKeyFromKeyring(opts),
                        (KeyRingInfoOptions opts) => RunKeyRingInfo(opts),
                        errs => 1);

            // Exit codes: 0 on success; 1 on parse errors (the errs lambda) or on handler
            // failures; -1 only from keyring-add when the certificate path is empty or missing.
            System.Console.WriteLine($"Result: {returnValue}");
            return returnValue;
        }

        private static int RunKeyRingInfo(KeyRingInfoOptions opts)
        {
            TcKeyRing keyRing;
            // Whitespace counts as absent here, so "-k ' '" also uses the default keyring.
            if (!CompatibilityHelpers.TcString.IsNullOrWhiteSpace(opts.KeyringPath))
            {
                keyRing = new TcKeyRing(new TcX509Validator(), opts.KeyringPath);
            }
            else
            {
                keyRing = new TcKeyRing();
            }

            System.Console.WriteLine("");
            System.Console.WriteLine("KeyRing Information: [" + keyRing.FilePath + "]");
            System.Console.WriteLine("");
            System.Console.WriteLine($"Number of Keys: {keyRing.Count}");

            if (!opts.FullDetails)
            {

                // Each entry is a tuple printed as subject, issuer and validity, in the order
                // GetAllKeys returns them.
                keyRing.GetAllKeys()
                    .ForEach(x => System.Console.WriteLine($"Subject: [{x.Item1}], Issuer=[{x.Item2}],  Valid=[{x.Item3}]"));
            }
            else
            {
                System.Console.WriteLine($"Number of Sub-CAs: {keyRing.CaCount}");
                // The count guards only skip the section headers when a list is empty; the counts
                // themselves are always printed.
                if (keyRing.CaCount >= 1)
                {
                    System.Console.WriteLine();
                    System.Console.WriteLine("Showing detailed informations for all Sub-CAs");
                    foreach (var caCert in keyRing.CertificationAuthorities)
                    {
                        DisplayCertificateInfos(caCert);
                    }
                }

                if (keyRing.Count >= 1)
                {
                    System.Console.WriteLine();
                    System.Console.WriteLine("Showing detailed informations for all Signatures");
                    foreach (var cert in keyRing.Signatures)
                    {
                        DisplayCertificateInfos(cert);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Writes one block of fields per certificate, followed by a blank line that separates
        /// consecutive certificates.
        /// </summary>
        private static void DisplayCertificateInfos(X509Certificate2 certificate)
        {
            System.Console.WriteLine($"Issuer: {certificate.IssuerName.Name}");
            System.Console.WriteLine($"Subject: {certificate.SubjectName.Name}");
            System.Console.WriteLine($"Version: {certificate.Version}");
            System.Console.WriteLine($"Valid from: {certificate.NotBefore}");
            System.Console.WriteLine($"Valid until: {certificate.NotAfter}");
            System.Console.WriteLine($"Serial number: {certificate.SerialNumber}");
            System.Console.WriteLine($"Signature Algorithm: {certificate.SignatureAlgorithm.FriendlyName}");
            System.Console.WriteLine($"Thumbprint: {certificate.Thumbprint}");
            System.Console.WriteLine();
        }

        private static int RunAddKeyToKeyring(AddKeyOptions opts)
        {
            // Both checks run before the X509Certificate2 constructor, which would throw on a path
            // that does not exist.
            if (CompatibilityHelpers.TcString.IsNullOrWhiteSpace(opts.CertificatePath) || !File.Exists(opts.CertificatePath))
            {
                System.Console.WriteLine("Invalid path for Certificate.");
                return -1;
            }

            // Unlike info, sign and verify, this passes KeyringPath without the whitespace
            // fallback.
            var keyRing = new TcKeyRing(new TcX509Validator(), opts.KeyringPath);

            var certificateToAdd = new X509Certificate2(opts.CertificatePath);

            // A false result from AddCertificate gives exit code 1, which is distinct from the -1
            // used for a bad path.
            if (keyRing.AddCertificate(certificateToAdd))
                return 0;

            System.Console.WriteLine("Could not add certificate to keyring.");
            return 1;
        }

        private static int RunDeleteKeyFromKeyring(DeleteKeyOptions opts)
        {
            var keyRing = new TcKeyRing(new TcX509Validator(), opts.KeyringPath);
            // The exit code is 0 whenever RemoveKey returns without throwing, whatever it did with
            // the thumbprint.
            keyRing.RemoveKey(opts.Thumbprint);

            return 0;
        }

        private static int RunSign(SignOptions options)
        {
            if (CompatibilityHelpers.TcString.IsNullOrWhiteSpace(options.ZipPath))
            {
                System.Console.WriteLine("Error: Path to zip-File must not be empty.");
                return 1;
            }
            // Short-circuiting means CheckIfFileIsZip is called only on a file that exists; verify
            // checks existence alone.
            if (!File.Exists(options.ZipPath) || !TcSignTool.CheckIfFileIsZip(options.ZipPath))
            {
                System.Console.WriteLine("Error: Invalid Path to zip-File: File '{0}' does not exist or is no valid zip-file!", options.ZipPath);
                return 1;
            }

            if (CompatibilityHelpers.TcString.IsNullOrWhiteSpace(options.PrivateKeyPath))
            {
                System.Console.WriteLine("Error: Path to pfx-File must not be empty.");
                return 1;
            }

            if (!File.Exists(options.PrivateKeyPath))
            {
                System.Console.WriteLine("Error: Invalid Path to pfx-File: File '{0}' does not exist!", options.PrivateKeyPath);
                return 1;
            }


            // The certificate is created by its constructor: Mono keeps X509Certificate2 immutable
            // and throws on Import.
            X509Certificate2 certificate;
            try
            {
                // An unprotected pfx loads here with no prompt; a CryptographicException, such as
                // from a password-protected file, leads to the interactive prompt. Exportable
                // marks the loaded private key as exportable.
                certificate = new X509Certificate2(options.PrivateKeyPath, "", X509KeyStorageFlags.Exportable);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // The using block disposes the SecureString once the certificate has been built
                // from it.
                using (var password = GetPassword())
                {
                    certificate = new X509Certificate2(options.PrivateKeyPath, password, X509KeyStorageFlags.Exportable);
                }
            }


            TiSignTool signTool;
            if (!CompatibilityHelpers.TcString.IsNullOrWhiteSpace(options.KeyringPath))
            {
                signTool = new TcSignTool(new TcKeyRing(new TcX509Validator(), options.KeyringPath));
            }
            else
            {
                signTool = new TcSignTool();
            }

            // When -Z is omitted, ZipPassword is the empty-string Default.
            signTool.SignZipfile(certificate, options.ZipPath, options.ZipPassword);

            return 0;
        }

        private static int RunVerify(VerifiyOptions options)
        {
            if (CompatibilityHelpers.TcString.IsNullOrWhiteSpace(options.ZipPath))
            {
                System.Console.WriteLine("Error: Path to zip-File must not be empty.");
                return 1;
            }
            // There is no zip-format check here, unlike sign, so any existing file is passed to
            // VerifyZipfile.
            if (!File.Exists(options.ZipPath))
            {
                System.Console.WriteLine("Error: Invalid Path to zip-File: File '{0}' does not exist!", options.ZipPath);
                return 1;
            }

            TiSignTool signTool;
            if (!CompatibilityHelpers.TcString.IsNullOrWhiteSpace(options.KeyringPath))
            {
                signTool = new TcSignTool(new TcKeyRing(new TcX509Validator(), options.KeyringPath));
            }
            else
            {
                signTool = new TcSignTool();
            }
            
            // A true result gives exit code 0; false falls through to 1.
            if (signTool.VerifyZipfile(options.ZipPath, options.ZipPassword))
            {
                return 0;
            }

            // Zipfile not signed (!)
            return 1;
        }

        private static void SetCwdToAssemblyDirectory()
        {
            // ReSharper disable once AssignNullToNotNullAttribute
            string strAssemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The null check covers Location yielding no directory, such as a root path, in which
            // case the working directory is left as it is.
            if (strAssemblyLocation != null)
            {
                System.IO.Directory.SetCurrentDirectory(strAssemblyLocation);
            }
        }

        /// <summary>
        /// ReadKey(true) keeps the keys from echoing; every key other than Enter is discarded and
        /// the loop continues.
        /// </summary>
        private static void WaitForReturn()
        {
            System.Console.WriteLine("Press ENTER to close console window.");
            ConsoleKeyInfo keyInfo;

            do
            {
                keyInfo = System.Console.ReadKey(true);
            } while (keyInfo.Key != ConsoleKey.Enter);
        }

        /// <summary>
        /// Reads a masked password key by key: Enter ends input, Backspace drops the last
        /// character, Ctrl+V appends the clipboard text, and any other key appends its character.
        /// For example, typing a, b, Backspace, c yields "ac" while the screen shows "**".
        /// </summary>
        private static SecureString GetPassword()
        {
            System.Console.WriteLine("Enter Password for Certificate: ");

            var pwd = new SecureString();

            while (true)
            {
                var keyInfo = System.Console.ReadKey(true);

                if (keyInfo.Key == ConsoleKey.Enter)
                {
                    System.Console.WriteLine();
                    break;
                }

                if (keyInfo.Key == ConsoleKey.Backspace)
                {
                    // The length check makes Backspace on an empty password do nothing, so the
                    // cursor never moves back past the prompt.
                    if (pwd.Length > 0)
                    {
                        pwd.RemoveAt(pwd.Length - 1);
                        // Backspace moves the cursor back, the space overwrites the star, and the
                        // second backspace returns the cursor to that spot.
                        System.Console.Write("\b \b"); // Delete character
                    }
                }

                else if (keyInfo.Key == ConsoleKey.V && (keyInfo.Modifiers & ConsoleModifiers.Control) != 0)
                {
                    var clipboardContent = GetTextFromClipboard();
                    // Each pasted character is echoed as its own star, so the mask length matches
                    // the password length.
                    foreach (var character in clipboardContent)
                    {
                        pwd.AppendChar(character);
                        System.Console.Write("*");
                    }
                }
                else
                {
                    pwd.AppendChar(keyInfo.KeyChar);
                    System.Console.Write("*");
                }
            }
            return pwd;
        }

        private static string GetTextFromClipboard()
        {
            // getting from clipboard seems to require an STA threadstate, so start by starting an STA thread:
            var clipboardText = string.Empty;
            // The lambda writes to the captured local; any exception inside it is swallowed, so a
            // failed read returns an empty string.
            var getTextThread = new Thread(() =>
            {
                try
                {
                    if (Clipboard.ContainsText(TextDataFormat.Text))
                    {
                        clipboardText = Clipboard.GetText(TextDataFormat.Text);
                    }
                }
                catch (Exception)
                {
                }
            });

            getTextThread.SetApartmentState(ApartmentState.STA);
            getTextThread.Start();
            // Join blocks until the thread finishes, so clipboardText is final before it is
            // returned.
            getTextThread.Join();
            return clipboardText;
        }

        private X509Certificate2 SelectCertificateFromCertStore()
        {

            // Select certificate from certStore
            var certStore = new X509Store(StoreLocation.CurrentUser);
            certStore.Open(OpenFlags.OpenExistingOnly);

            // Only certificates that are time-valid at DateTime.Now are offered; the false
            // argument means no chain validation is applied.
            var validCertificates = certStore.Certificates.Find(
                X509FindType.FindByTimeValid,
                DateTime.Now,
                false);

            var collection = X509Certificate2UI.SelectFromCollection(validCertificates,
                "Select a Certificate."
                , "Select a Certificate from the following list to get information on that certificate",
                X509SelectionFlag.SingleSelection);

            // Returns the first selected certificate; SingleSelection limits the dialog to one
            // choice.
            return collection[0];
        }
    }
}
