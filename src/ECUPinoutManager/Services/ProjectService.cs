/*
 * Keeps one open Project in memory, applies connector and pin edits to it, and reads and writes it
 * as a project file, while tracking the ten most recently used files in recent.json under the
 * app's data folder. A save serializes the project to JSON, gzips it, AES-encrypts the result and
 * writes it after a four-byte signature and a version byte; a load reverses this, or reads plain
 * JSON when the signature is absent. The connector and pin edits stamp ModifiedDate on an open
 * project and raise ProjectChanged, and the unsaved-changes check compares that stamp with the one
 * captured at the last new, load or save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using ECUPinoutManager.Models;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using IxdeLor.Services;
using IxdeLor.Services.Licensing;

namespace ECUPinoutManager.Services
{
    public class ProjectService
    {
        private static ProjectService _instance;
        private readonly string _appDataPath;
        private readonly string _recentProjectsPath;
        private List<RecentProject> _recentProjects;
        
        /// <summary>
        /// Secret bytes for the AES key; GetPaddedKey fills or trims them to 32 bytes before use.
        /// </summary>
        private static readonly byte[] ENCRYPTION_KEY = Encoding.UTF8.GetBytes("PLACEHOLDER_ENCRYPTION_KEY");
        /// <summary>
        /// The same IV is used for every save and load, so a file can only be read back with these
        /// exact bytes.
        /// </summary>
        private static readonly byte[] ENCRYPTION_IV = Encoding.UTF8.GetBytes("PLACEHOLDER_IV_0");
        private const byte FILE_VERSION = 1;
        // Detects unsaved changes by comparing the project's ModifiedDate
        // against the value captured the last time the project was clean
        // (set on load, new and save). No event plumbing needed.
        private DateTime? _cleanStamp = null;
        /// <summary>
        /// Set by MarkDirty and SetCurrentProject for changes that need not touch ModifiedDate;
        /// only MarkClean clears it.
        /// </summary>
        private bool _dirty;

        /// <summary>
        /// Built on first access; construction creates the data folder and loads the recent list.
        /// </summary>
        public static ProjectService Instance => _instance ??= new ProjectService();

        public Project CurrentProject { get; private set; }
        public event EventHandler ProjectChanged;
        public event EventHandler RecentProjectsChanged;
        /// <summary>
        /// Example: a load captures 10:00 as clean; AddPin then sets ModifiedDate to 10:05, which
        /// no longer matches, so this reads true until the next save. It is false whenever no
        /// project is open, whatever the flag holds.
        /// </summary>
        public bool HasUnsavedChanges =>
            CurrentProject != null && (_dirty || CurrentProject.ModifiedDate != _cleanStamp);

        public void MarkDirty()
        {
            _dirty = true;
        }
        private void MarkClean()
        {
            _dirty = false;
            // Captures the current stamp so later edits, which overwrite ModifiedDate, show up as
            // a difference.
            _cleanStamp = CurrentProject?.ModifiedDate;
        }
        /// <summary>
        /// Four ASCII bytes that open every saved file; LoadProject checks them byte by byte to
        /// tell encrypted files from plain JSON.
        /// </summary>
        private static readonly byte[] FILE_SIGNATURE = Encoding.ASCII.GetBytes("PMGR");

        private ProjectService()
        {
            _appDataPath = AppStorage.PinoutRoot;
            _recentProjectsPath = Path.Combine(_appDataPath, "recent.json");
            Directory.CreateDirectory(_appDataPath);
            LoadRecentProjects();
        }

        public Project NewProject()
        {
            CurrentProject = new Project
            {
                CreatedDate = DateTime.Now,
                ModifiedDate = DateTime.Now
            };
            // Marked clean before the event so handlers see no unsaved changes for the blank
            // project.
            MarkClean();
            ProjectChanged?.Invoke(this, EventArgs.Empty);
            return CurrentProject;
        }

        public void SetCurrentProject(Project project)
        {
            CurrentProject = project;
            // The clean stamp is left as it is, so HasUnsavedChanges stays true until a save even
            // if the dates match.
            _dirty = true; // freshly loaded/created — nothing saved yet
            ProjectChanged?.Invoke(this, EventArgs.Empty);
        }

        public void SaveProject(string filePath)
        {
            if (CurrentProject == null) return;
            // Runs before any field changes, so if it throws, the project keeps its old date and
            // path and no file is created.
            TrialLimits.ThrowIfActive("Saving");
            // Stamped before serializing so the written file carries the save time, and MarkClean
            // below captures the same value.
            CurrentProject.ModifiedDate = DateTime.Now;
            CurrentProject.FilePath = filePath;

            var json = JsonSerializer.Serialize(CurrentProject);
            // Encrypt and compress
            byte[] encryptedData = EncryptAndCompress(json);

            // FileMode.Create truncates an existing file; the layout is signature, one version
            // byte, then the ciphertext.
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                stream.Write(FILE_SIGNATURE, 0, FILE_SIGNATURE.Length);
                stream.WriteByte(FILE_VERSION);
                stream.Write(encryptedData);
            }
            
            AddToRecentProjects(filePath, CurrentProject.Title, CurrentProject.Application);
            MarkClean();
        }
        // Derive a 32-byte AES key from the secret regardless of its length.
        // Aes.Key throws for anything but 16/24/32 bytes.
        private static byte[] GetPaddedKey()
        {
            // A 32-byte key selects AES-256; a shorter secret leaves the tail as zero bytes and a
            // longer one is cut at 32.
            byte[] key = new byte[32];
            Array.Copy(ENCRYPTION_KEY, key, Math.Min(ENCRYPTION_KEY.Length, 32));
            return key;
        }

        private static byte[] EncryptAndCompress(string plainText)
        {
            byte[] compressed;
            using (var msOut = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray so its final block and trailer
                // are flushed into msOut; reading earlier would give a truncated archive.
                using (var gzipUpgrade = new GZipStream(msOut, CompressionLevel.Optimal))
                {
                    byte[] inputBytes = Encoding.UTF8.GetBytes(plainText);
                    gzipUpgrade.Write(inputBytes, 0, inputBytes.Length);
                }
                compressed = msOut.ToArray();
            }

            // Compression has to come first because ciphertext does not shrink. PKCS7 pads the
            // output to a multiple of 16 bytes, so even empty input yields one block.
            using (var aes = Aes.Create())
            {
                aes.Key = GetPaddedKey();
                aes.IV = ENCRYPTION_IV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var encryptor = aes.CreateEncryptor())
                {
                    return encryptor.TransformFinalBlock(compressed, 0, compressed.Length);
                }
            }
        }

        private static string DecompressAndDecrypt(byte[] encryptedData)
        {
            byte[] compressed;
            // Mirrors EncryptAndCompress in reverse with the same key, IV, mode and padding; a
            // damaged file can fail the padding check and throw, and that exception leaves
            // LoadProject.
            using (var aes = Aes.Create())
            {
                aes.Key = GetPaddedKey();
                aes.IV = ENCRYPTION_IV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var decryptor = aes.CreateDecryptor())
                {
                    compressed = decryptor.TransformFinalBlock(encryptedData, 0, encryptedData.Length);
                }
            }

            using (var msIn = new MemoryStream(compressed))
            using (var gzipDownload = new GZipStream(msIn, CompressionMode.Decompress))
            using (var msOut = new MemoryStream())
            {
                gzipDownload.CopyTo(msOut);
                return Encoding.UTF8.GetString(msOut.ToArray());
            }
        }

        public Project LoadProject(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("Project file not found.", filePath);

            byte[] fileData = File.ReadAllBytes(filePath);
            string json;
            Project project;
            // Needs more than five bytes, so at least one payload byte follows the signature and
            // version; anything else, including a short or unsigned file, is read as plain UTF-8
            // JSON.
            if (fileData.Length > FILE_SIGNATURE.Length + 1 && fileData[0] == (byte)'P' && fileData[1] == (byte)'M' && fileData[2] == (byte)'G' && fileData[3] == (byte)'R')
            {
                byte version = fileData[4];
                byte[] encryptedData = new byte[fileData.Length - FILE_SIGNATURE.Length - 1];
                // Skips the four signature bytes and the version byte; for example, a 37-byte file
                // yields 32 bytes of ciphertext.
                Array.Copy(fileData, FILE_SIGNATURE.Length + 1, encryptedData, 0, encryptedData.Length);
                json = DecompressAndDecrypt(encryptedData);
            }
            else
            {
                json = Encoding.UTF8.GetString(fileData);
            }

            project = JsonSerializer.Deserialize<Project>(json);
            // The path the file was actually read from replaces whatever path was stored inside
            // it.
            project.FilePath = filePath;
            
            CurrentProject = project;
            // Clean before ProjectChanged so listeners see a freshly loaded project as saved.
            MarkClean();
            ProjectChanged?.Invoke(this, EventArgs.Empty);
            AddToRecentProjects(filePath, project.Title, project.Application);
            
            return project;
        }

        public void CloseProject()
        {
            CurrentProject = null;
            ProjectChanged?.Invoke(this, EventArgs.Empty);
        }

        public Connector AddConnector(string name, string description = "")
        {
            // Returns null when nothing is open, so callers must check before using the connector.
            if (CurrentProject == null) return null;
            
            var connector = new Connector
            {
                Name = name,
                Description = description
            };
            
            CurrentProject.Connectors.Add(connector);
            CurrentProject.ModifiedDate = DateTime.Now;
            ProjectChanged?.Invoke(this, EventArgs.Empty);
            return connector;
        }

        public void RemoveConnector(Connector connector)
        {
            if (CurrentProject == null) return;
            CurrentProject.Connectors.Remove(connector);
            CurrentProject.ModifiedDate = DateTime.Now;
            ProjectChanged?.Invoke(this, EventArgs.Empty);
        }

        public Pin AddPin(Connector connector, string pinNumber = null)
        {
            if (connector == null) return null;
            
            // Without an explicit number, the pin count plus one is used: a connector with 3 pins
            // gets "4".
            var pin = new Pin
            {
                PinNumber = string.IsNullOrEmpty(pinNumber) ? (connector.Pins.Count + 1).ToString() : pinNumber
            };
            
            connector.Pins.Add(pin);
            // The connector may belong to no open project; the pin is still added, but only an
            // open project gets stamped.
            if (CurrentProject != null)
                CurrentProject.ModifiedDate = DateTime.Now;
            ProjectChanged?.Invoke(this, EventArgs.Empty);
            return pin;
        }

        public void RemovePin(Connector connector, Pin pin)
        {
            if (connector == null || pin == null) return;
            connector.Pins.Remove(pin);
            if (CurrentProject != null)
                CurrentProject.ModifiedDate = DateTime.Now;
            ProjectChanged?.Invoke(this, EventArgs.Empty);
        }

        public void AddPinRange(Connector connector, int startPin, int endPin)
        {
            if (connector == null) return;
            
            // Inclusive at both ends: 1 to 4 adds pins "1" through "4"; a start above the end adds
            // nothing, yet the date stamp and event below still fire.
            for (int i = startPin; i <= endPin; i++)
            {
                var pin = new Pin
                {
                    PinNumber = i.ToString()
                };
                connector.Pins.Add(pin);
            }
            if (CurrentProject != null)
                CurrentProject.ModifiedDate = DateTime.Now;
            ProjectChanged?.Invoke(this, EventArgs.Empty);
        }

        public List<RecentProject> GetRecentProjects()
        {
            // Returns a copy so callers can't reorder or trim the internal list; the entries
            // themselves are shared.
            return _recentProjects.ToList();
        }

        private void AddToRecentProjects(string filePath, string title, string application)
        {
            // An existing entry for the same path, compared ignoring case, is dropped first, so a
            // reopened file moves to the top instead of appearing twice.
            _recentProjects.RemoveAll(r => r.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
            _recentProjects.Insert(0, new RecentProject
            {
                FilePath = filePath,
                Title = title,
                Application = application,
                LastOpened = DateTime.Now
            });
            
            // Keeps the ten newest; the eleventh and older entries at the end fall off.
            if (_recentProjects.Count > 10)
                _recentProjects = _recentProjects.Take(10).ToList();
                
            SaveRecentProjects();
            RecentProjectsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RemoveFromRecentProjects(string filePath)
        {
            _recentProjects.RemoveAll(r => r.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
            SaveRecentProjects();
            RecentProjectsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ClearRecentProjects()
        {
            _recentProjects.Clear();
            SaveRecentProjects();
            RecentProjectsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void LoadRecentProjects()
        {
            try
            {
                if (File.Exists(_recentProjectsPath))
                {
                    var json = File.ReadAllText(_recentProjectsPath);
                    // A missing file, unreadable JSON or a JSON null all leave an empty list, so
                    // _recentProjects is never null after construction.
                    _recentProjects = JsonSerializer.Deserialize<List<RecentProject>>(json) ?? new List<RecentProject>();
                }
                else
                {
                    _recentProjects = new List<RecentProject>();
                }
            }
            catch
            {
                _recentProjects = new List<RecentProject>();
            }
        }

        private void SaveRecentProjects()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(_recentProjects, options);
                // Write failures are swallowed, so the in-memory list stays current even when
                // recent.json can't be updated.
                File.WriteAllText(_recentProjectsPath, json);
            }
            catch (Exception) { }
        }
    }
}
