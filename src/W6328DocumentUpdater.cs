using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZenneRia
{
    /// <summary>
    /// Result of a document update: Success, the message for the user and the installed
    /// revision.
    /// </summary>
    internal sealed class W6328DocumentImportResult
    {
        internal bool Success;
        internal string Message = "";
        internal string Revision = "";
    }

    /// <summary>
    /// Installs and finds the help documents (short, standard and complete manual, flyer) per
    /// language. A .wdu package is a ZIP file with the manifest W6328-DOKUMENTE.json, its RSA
    /// signature W6328-DOKUMENTE.sig and the PDF files it lists, each with page count and SHA-256.
    /// The installed set lives in DOKUMENTE beside the program, one folder per language, together
    /// with the accepted manifest.
    /// </summary>
    internal static class W6328DocumentUpdater
    {
        internal const string ManifestName = "W6328-DOKUMENTE.json";
        internal const string SignatureName = "W6328-DOKUMENTE.sig";
        internal const string ManifestFormat = "MILELOR-DOKUMENTPAKET-1";
        private const long MaximumPackageSize = 512L * 1024L * 1024L;
        private const long MaximumDocumentSize = 100L * 1024L * 1024L;
        private static readonly string[] Languages = { "DE", "RU", "EN", "NL", "FR", "ES", "PT", "EL" };
        private static readonly string[] Roles = { "KURZ", "STANDARD", "KOMPLETT", "FLYER" };
        private static readonly object Gate = new object();
        private static string documentRoot;

        /// <summary>
        /// The folder of the installed document set, DOKUMENTE beside the program unless set
        /// otherwise.
        /// </summary>
        internal static string DocumentRoot
        {
            get { return documentRoot ?? Path.Combine(W1703DataSeparation.ProductRoot, "DOKUMENTE"); }
            set { documentRoot = value; }
        }

        private sealed class DocumentEntry
        {
            internal string Language, Role, File, Sha256;
            internal int Pages;
        }

        private sealed class Manifest
        {
            internal int Revision;
            internal string Date = "";
            internal List<DocumentEntry> Documents = new List<DocumentEntry>();
        }

        internal static bool HasInstalledDocumentSet
        {
            get
            {
                Manifest manifest = Installed();
                return manifest != null && manifest.Documents.Any(x => File.Exists(Path.Combine(DocumentRoot, x.Language, x.File)));
            }
        }

        /// <summary>
        /// "Revision n (yyyy-MM-dd)" of the installed set, or "" without one.
        /// </summary>
        internal static string DocumentRevisionText
        {
            get
            {
                Manifest manifest = Installed();
                return manifest == null ? "" : manifest.Revision.ToString(CultureInfo.InvariantCulture) + (manifest.Date == "" ? "" : " (" + manifest.Date + ")");
            }
        }

        /// <summary>
        /// Finds the installed document of a role ("KURZ", "STANDARD", "KOMPLETT", "FLYER") in the
        /// language, falling back to German and then English when the language has none.
        /// </summary>
        internal static bool TryGetDocumentPath(string language, string role, out string path, out int pages)
        {
            path = ""; pages = 0;
            Manifest manifest = Installed();
            if (manifest == null) return false;
            string wanted = (language ?? "").Trim().ToUpperInvariant();
            foreach (string candidate in new[] { wanted, "DE", "EN" }.Distinct())
            {
                DocumentEntry entry = manifest.Documents.FirstOrDefault(x => x.Language == candidate && string.Equals(x.Role, role, StringComparison.OrdinalIgnoreCase));
                if (entry == null) continue;
                string file = Path.Combine(DocumentRoot, entry.Language, entry.File);
                if (!File.Exists(file)) continue;
                path = file; pages = entry.Pages;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The language folder when it exists, otherwise the document root.
        /// </summary>
        internal static string OpenDocumentFolderPath(string language)
        {
            string folder = Path.Combine(DocumentRoot, (language ?? "DE").Trim().ToUpperInvariant());
            return Directory.Exists(folder) ? folder : DocumentRoot;
        }

        /// <summary>
        /// Checks and installs a .wdu package. Nothing installed changes unless the manifest is
        /// signed with the program's key, every document is present, matches its SHA-256, is a PDF
        /// and the revision is not older than the installed one. The new set replaces the old one
        /// as a whole.
        /// </summary>
        internal static W6328DocumentImportResult Import(string packagePath)
        {
            try
            {
                FileInfo package = new FileInfo(packagePath ?? "");
                if (!package.Exists) throw new FileNotFoundException(W500Localization.ProgramText("Das Dokumentpaket wurde nicht gefunden."), packagePath);
                if (package.Length < 22 || package.Length > MaximumPackageSize) throw new InvalidDataException(W500Localization.ProgramText("Das Dokumentpaket hat keine zulässige Größe."));
                lock (Gate)
                {
                    string root = Path.GetFullPath(DocumentRoot);
                    string parent = Path.GetDirectoryName(root);
                    Directory.CreateDirectory(parent);
                    string staging = root + ".neu-" + Guid.NewGuid().ToString("N");
                    string previous = root + ".alt-" + Guid.NewGuid().ToString("N");
                    Manifest manifest;
                    try
                    {
                        using (ZipArchive archive = ZipFile.OpenRead(package.FullName))
                        {
                            ZipArchiveEntry[] manifests = archive.Entries.Where(x => x.FullName == ManifestName).ToArray();
                            if (manifests.Length != 1 || manifests[0].Length < 2 || manifests[0].Length > 1048576) throw new InvalidDataException(W500Localization.ProgramText("Das Dokumentpaket enthält kein gültiges Manifest."));
                            string manifestText;
                            using (StreamReader reader = new StreamReader(manifests[0].Open(), new UTF8Encoding(false, true), false)) manifestText = reader.ReadToEnd();
                            if (!SignedByVendor(archive, manifestText)) throw new InvalidDataException(W500Localization.ProgramText("Das Dokumentpaket trägt keine gültige Signatur des Herstellers."));
                            manifest = ReadManifest(manifestText);
                            Manifest installed = Installed();
                            if (installed != null && manifest.Revision < installed.Revision)
                                throw new InvalidDataException(W500Localization.ProgramText("Das Dokumentpaket ist älter als der installierte Stand.") + " (" + manifest.Revision.ToString(CultureInfo.InvariantCulture) + " < " + installed.Revision.ToString(CultureInfo.InvariantCulture) + ")");
                            HashSet<string> listed = new HashSet<string>(manifest.Documents.Select(x => x.Language + "/" + x.File), StringComparer.OrdinalIgnoreCase) { ManifestName, SignatureName };
                            if (archive.Entries.Any(x => !x.FullName.EndsWith("/", StringComparison.Ordinal) && !listed.Contains(x.FullName.Replace('\\', '/'))))
                                throw new InvalidDataException(W500Localization.ProgramText("Das Dokumentpaket enthält nicht aufgeführte Dateien."));
                            Directory.CreateDirectory(staging);
                            foreach (DocumentEntry document in manifest.Documents)
                            {
                                ZipArchiveEntry[] found = archive.Entries.Where(x => string.Equals(x.FullName.Replace('\\', '/'), document.Language + "/" + document.File, StringComparison.OrdinalIgnoreCase)).ToArray();
                                if (found.Length != 1 || found[0].Length < 5 || found[0].Length > MaximumDocumentSize) throw new InvalidDataException(W500Localization.ProgramText("Ein Dokument fehlt im Paket oder ist unzulässig groß") + ": " + document.Language + "/" + document.File);
                                string target = Path.Combine(staging, document.Language, document.File);
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                using (Stream source = found[0].Open())
                                using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None)) source.CopyTo(output);
                                byte[] bytes = File.ReadAllBytes(target);
                                if (bytes.Length < 5 || Encoding.ASCII.GetString(bytes, 0, 5) != "%PDF-") throw new InvalidDataException(W500Localization.ProgramText("Ein Dokument ist keine PDF-Datei") + ": " + document.Language + "/" + document.File);
                                using (SHA256 sha = SHA256.Create())
                                    if (!string.Equals(W6400OperationStore.Hex(sha.ComputeHash(bytes)), document.Sha256, StringComparison.OrdinalIgnoreCase))
                                        throw new InvalidDataException(W500Localization.ProgramText("Die Prüfsumme eines Dokuments stimmt nicht") + ": " + document.Language + "/" + document.File);
                            }
                            File.WriteAllText(Path.Combine(staging, ManifestName), manifestText, new UTF8Encoding(false));
                        }
                        // The old set is moved aside first and restored when the new one cannot
                        // be moved into place.
                        if (Directory.Exists(root)) Directory.Move(root, previous);
                        try { Directory.Move(staging, root); }
                        catch
                        {
                            if (Directory.Exists(previous) && !Directory.Exists(root)) Directory.Move(previous, root);
                            throw;
                        }
                    }
                    finally
                    {
                        if (Directory.Exists(staging)) TryDelete(staging);
                    }
                    if (Directory.Exists(previous)) TryDelete(previous);
                    string revision = manifest.Revision.ToString(CultureInfo.InvariantCulture);
                    return new W6328DocumentImportResult
                    {
                        Success = true, Revision = revision,
                        Message = W500Localization.ProgramText("Die Dokumente wurden geprüft und installiert.") + "\r\n\r\n" + W6400Text.T("DocumentRevision") + ": " + DocumentRevisionText
                            + "\r\n" + W500Localization.ProgramText("Dokumente") + ": " + manifest.Documents.Count.ToString(CultureInfo.InvariantCulture)
                    };
                }
            }
            catch (Exception ex)
            {
                return new W6328DocumentImportResult { Success = false, Message = W500Localization.ProgramText("Das Dokumentpaket wurde nicht übernommen.") + "\r\n\r\n" + ex.Message };
            }
        }

        /// <summary>
        /// True when W6328-DOKUMENTE.sig holds, in Base64, an RSA signature over the manifest's
        /// UTF-8 bytes that the public key of W6320ProLicense verifies.
        /// </summary>
        private static bool SignedByVendor(ZipArchive archive, string manifestText)
        {
            ZipArchiveEntry[] signatures = archive.Entries.Where(x => x.FullName == SignatureName).ToArray();
            if (signatures.Length != 1 || signatures[0].Length > 4096) return false;
            try { using (StreamReader reader = new StreamReader(signatures[0].Open(), Encoding.ASCII)) return W6320ProLicense.VerifySignature(Encoding.UTF8.GetBytes(manifestText), Convert.FromBase64String(reader.ReadToEnd().Trim())); }
            catch (FormatException) { return false; }
        }

        private static void TryDelete(string folder)
        {
            try { Directory.Delete(folder, true); } catch { }
        }

        /// <summary>
        /// The manifest of the installed set, or null when none is installed or it is unreadable.
        /// </summary>
        private static Manifest Installed()
        {
            try
            {
                string path = Path.Combine(DocumentRoot, ManifestName);
                return File.Exists(path) ? ReadManifest(File.ReadAllText(path, new UTF8Encoding(false, true))) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks the manifest: format, a positive whole revision, and 1 to 200 documents with
        /// known language and role (each pair once), a plain PDF file name, 1 to 10000 pages and a
        /// SHA-256.
        /// </summary>
        private static Manifest ReadManifest(string text)
        {
            SmxJsonNode root = SmxJsonParser.Parse(text);
            if (root.Kind != SmxJsonKind.Object || W1101Exchange.Text(root, "format") != ManifestFormat) throw new InvalidDataException(W500Localization.ProgramText("Unbekanntes Dokumentpaketformat."));
            Manifest manifest = new Manifest { Revision = W1101Exchange.Revision(root, "revision", false), Date = W1101Exchange.Text(root, "date") };
            SmxJsonNode documents = root.Get("documents");
            if (documents == null || documents.Kind != SmxJsonKind.Array || documents.ArrayItems.Count < 1 || documents.ArrayItems.Count > 200) throw new InvalidDataException(W500Localization.ProgramText("Das Manifest enthält keine Dokumente."));
            HashSet<string> pairs = new HashSet<string>(StringComparer.Ordinal);
            foreach (SmxJsonNode item in documents.ArrayItems)
            {
                if (item.Kind != SmxJsonKind.Object) throw new InvalidDataException(W500Localization.ProgramText("Ungültiger Dokumenteintrag."));
                DocumentEntry entry = new DocumentEntry
                {
                    Language = W1101Exchange.Text(item, "language").ToUpperInvariant(), Role = W1101Exchange.Text(item, "role").ToUpperInvariant(),
                    File = W1101Exchange.Text(item, "file"), Pages = W1101Exchange.Revision(item, "pages", false), Sha256 = W1101Exchange.RequireHash(W1101Exchange.Text(item, "sha256"))
                };
                // Only a plain file name is allowed, so no entry can write outside its language folder.
                if (!Languages.Contains(entry.Language) || !Roles.Contains(entry.Role) || entry.Pages > 10000 || !pairs.Add(entry.Language + "|" + entry.Role)
                    || entry.File.Length == 0 || entry.File.Length > 200 || entry.File != Path.GetFileName(entry.File) || entry.File.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || entry.File.IndexOfAny(new[] { '\\', '/', ':' }) >= 0
                    || entry.File.StartsWith(".", StringComparison.Ordinal) || !entry.File.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(W500Localization.ProgramText("Ungültiger Dokumenteintrag") + ": " + entry.Language + "/" + entry.Role + "/" + entry.File);
                manifest.Documents.Add(entry);
            }
            return manifest;
        }
    }
}
