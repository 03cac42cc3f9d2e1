/*
 * Runs a game launcher window. On load it queries a status endpoint and a realm service, fills a
 * news list and restores a saved game executable path. Before each Play or Repair,
 * CheckAndInstallUpdatesAsync reads a JSON manifest, may hand off to an external updater for a
 * newer launcher, and then verifies or downloads the listed client files into the game folder.
 * Install downloads one large zip, checks its size and SHA-256, extracts it and then runs the same
 * update check. The realm, maintenance, status-finished and updateInProgress fields are shared
 * state that UpdatePlayButtonAvailability reads to decide which buttons are enabled, and launching
 * rewrites realmlist.wtf for the chosen realm.
 */
using EllaVo.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EllaVo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One client is shared by every request in the window, including the multi-gigabyte client
        /// package, and HttpClient applies this long timeout to each request.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromHours(12)
        };

        /// <summary>
        /// Case-insensitive names let camelCase server JSON bind to these PascalCase properties;
        /// indented output only affects the version.json this window writes.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        private static readonly string WebsiteUrl =
            Environment.GetEnvironmentVariable("LANNOTRO_SERVER_URL") ?? "http://203.0.113.10:3000/";

        private static readonly string RegisterUrl = WebsiteUrl + "register";
        private static readonly string LauncherStatusUrl = WebsiteUrl + "api/launcher/status";
        private static readonly string LauncherNewsUrl = WebsiteUrl + "api/launcher/news";
        private static readonly string ManifestUrl = WebsiteUrl + "launcher/manifest.json";

        /// <summary>
        /// Each realmlist string becomes the whole content of realmlist.wtf in
        /// LaunchWorldOfWarcraft; the second one adds an explicit port after the colon.
        /// </summary>
        private const string FrostborneRealmlist = "set realmlist 203.0.113.10";
        private const string ShadowmourneRealmlist = "set realmlist 203.0.113.10:3725";
        /// <summary>
        /// Compared numerically with the manifest's launcher version by IsVersionNewer, and written
        /// into version.json after a client update.
        /// </summary>
        private const string CurrentLauncherVersion = "0.2.1";

        /// <summary>
        /// The full-client package is used only by InstallButton_Click. Its size and SHA-256 below
        /// are checked after download, and the size also serves as the progress total when the
        /// server sends no Content-Length.
        /// </summary>
        private static readonly string ClientPackageUrl = WebsiteUrl + "downloads/LannoTro_3.3.5a.zip";
        private const long ClientPackageSize = 17674749792L;
        private const string ClientPackageSha256 = "fed612104085999e8875f077a5ed1e055aac7faaab413a33fed6a23bc2339732";

        /// <summary>
        /// Realm and maintenance flags are set by CheckLauncherServerAsync, with maintenanceActive
        /// also set by a maintenance manifest. They are read by UpdatePlayButtonAvailability,
        /// SetBusyState and PlayButton_Click.
        /// </summary>
        private bool frostborneRealmOnline;
        private bool shadowmourneRealmOnline;
        private bool maintenanceActive;
        /// <summary>
        /// Stays false while a status request is in flight, so Play cannot be enabled before realm
        /// state is known.
        /// </summary>
        private bool statusCheckFinished;
        /// <summary>
        /// Prevents overlapping update, install or play runs. It is set by
        /// CheckAndInstallUpdatesAsync and SetBusyState, and each button handler returns early
        /// while it is true.
        /// </summary>
        private bool updateInProgress;

        private readonly SettingsService settingsService = new SettingsService();
        private readonly RealmService realmService = new RealmService();
        /// <summary>
        /// Last snapshot from RealmService, kept for the player and bot counts shown by
        /// UpdateSelectedRealmStatus; it is null until the first successful check.
        /// </summary>
        private RealmStatusSnapshot? realmStatus;

        public MainWindow()
        {
            InitializeComponent();

            ClassicRealmRadio.Checked += RealmRadio_Checked;
            BotsRealmRadio.Checked += RealmRadio_Checked;

            WebsiteButton.Click += WebsiteButton_Click;
            RegisterButton.Click += RegisterButton_Click;

            SelectClientButton.Click += SelectClientButton_Click;
            RepairButton.Click += RepairButton_Click;
            InstallButton.Click += InstallButton_Click;
            PlayButton.Click += PlayButton_Click;

            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Status is checked before news and before the saved path is read, so the realm flags are
        /// settled by the time UpdatePlayButtonAvailability runs at the end. Both awaited helpers
        /// catch their own exceptions.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await CheckLauncherServerAsync();
            await LoadLauncherNewsAsync();

            var savedPath = settingsService.LoadValidWowPath();

            if (!string.IsNullOrWhiteSpace(savedPath) && File.Exists(savedPath))
            {
                // Path.GetDirectoryName is not null here because File.Exists has just confirmed a
                // file path, and the log is written under that folder.
                WriteLog(Path.GetDirectoryName(savedPath)!, $"Launcher started. Version {CurrentLauncherVersion}.");
                ApplyLocalLauncherBackground(savedPath);
                LauncherStatusText.Text = "LannoTro client found.";
                UpdateDetailsText.Text = savedPath;
            }
            else
            {
                LauncherStatusText.Text = "Game client not selected.";
                UpdateDetailsText.Text = "Select an existing client or install LannoTro.";
            }

            UpdatePlayButtonAvailability();
        }

        /// <summary>
        /// The news request gets its own 8-second cancellation so a slow server cannot hold up
        /// startup, since MainWindow_Loaded awaits this before restoring the client path. Any
        /// failure, including cancellation or bad JSON, falls back to a single placeholder item.
        /// </summary>
        private async Task LoadLauncherNewsAsync()
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var response = await HttpClient.GetStringAsync(LauncherNewsUrl, timeout.Token);

                var items = JsonSerializer.Deserialize<List<LauncherNewsItem>>(response, JsonOptions);

                if (items is null || items.Count == 0)
                {
                    ShowLauncherNewsFallback("No launcher announcements have been published yet.");
                    return;
                }

                // Blank fields are replaced with defaults and the type is upper-cased so every
                // card has text to show; for example, a type of update with an empty title becomes
                // UPDATE with the title LannoTro News.
                foreach (var item in items)
                {
                    item.Type = string.IsNullOrWhiteSpace(item.Type) ? "LAUNCHER NEWS" : item.Type.ToUpperInvariant();
                    item.Title = string.IsNullOrWhiteSpace(item.Title) ? "LannoTro News" : item.Title.Trim();
                    item.Summary = string.IsNullOrWhiteSpace(item.Summary) ? "Open this announcement to read the full update." : item.Summary.Trim();
                }

                LauncherNewsItems.ItemsSource = items;
            }
            catch
            {
                ShowLauncherNewsFallback("News is temporarily unavailable. The game can still be launched normally.");
            }
        }

        /// <summary>
        /// Replaces the list with one item dated today, whose relative Url resolves against
        /// WebsiteUrl when its button is clicked.
        /// </summary>
        private void ShowLauncherNewsFallback(string summary)
        {
            LauncherNewsItems.ItemsSource = new List<LauncherNewsItem>
            {
                new LauncherNewsItem
                {
                    Type = "LAUNCHER NEWS",
                    Title = "LannoTro Launcher",
                    Summary = summary,
                    Date = DateTime.Today.ToString("yyyy-MM-dd"),
                    Url = "/news"
                }
            };
        }

        /// <summary>
        /// The target URL arrives in the button's Tag. Absolute links are opened only when they use
        /// http or https; any other scheme, such as file, is silently ignored.
        /// </summary>
        private void NewsReadMore_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: string url } || string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                Uri destination;

                if (Uri.TryCreate(url, UriKind.Absolute, out var absolute))
                {
                    if (absolute.Scheme != Uri.UriSchemeHttp && absolute.Scheme != Uri.UriSchemeHttps)
                        return;

                    destination = absolute;
                }
                else
                {
                    destination = new Uri(new Uri(WebsiteUrl), url.TrimStart('/'));
                }

                // UseShellExecute hands the URL to the system's default browser, and any failure
                // here is swallowed by the catch below.
                Process.Start(new ProcessStartInfo
                {
                    FileName = destination.ToString(),
                    UseShellExecute = true
                });
            }
            catch
            {
                // Ignore invalid news links and keep the launcher usable.
            }
        }

        /// <summary>
        /// Looks for LannoTro/lannotro-bg.png beside the game executable and, if present, paints it
        /// over the root grid. A missing folder, a missing file or a load error leaves the existing
        /// background in place.
        /// </summary>
        private void ApplyLocalLauncherBackground(string wowPath)
        {
            try
            {
                var gameFolder = Path.GetDirectoryName(wowPath);

                if (string.IsNullOrWhiteSpace(gameFolder))
                {
                    return;
                }

                var localBackground = Path.Combine(
                    gameFolder,
                    "LannoTro",
                    "lannotro-bg.png");

                if (!File.Exists(localBackground))
                {
                    return;
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image during EndInit so the file is not held open
                // afterwards, and Freeze makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(localBackground, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();

                // Only applies when the window's content root is a Grid; otherwise the image is
                // loaded but not shown.
                if (Content is Grid rootGrid)
                {
                    rootGrid.Background = new ImageBrush(bitmap)
                    {
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };
                }
            }
            catch
            {
                // The fallback artwork embedded in the window remains visible.
            }
        }
        /// <summary>
        /// Sets the shared realm and maintenance flags from two sources: the launcher status JSON
        /// for maintenance and version text, and RealmService for per-realm online state. Progress
        /// moves through 10, 40, 70 and 100 as the steps complete.
        /// </summary>
        private async Task CheckLauncherServerAsync()
        {
            try
            {
                // The flags are reset and Play is disabled first, so a rerun never leaves a stale
                // ready state visible while the requests are pending.
                statusCheckFinished = false;
                maintenanceActive = false;
                PlayButton.IsEnabled = false;

                LauncherStatusText.Text = "Connecting to LannoTro...";
                UpdateDetailsText.Text = "Checking launcher and realm status...";
                RealmStatusText.Text = "Checking Frostborne and Shadowmourne...";
                ClassicRealmRadio.IsEnabled = false;
                BotsRealmRadio.IsEnabled = false;
                SetProgress(10);

                var json = await HttpClient.GetStringAsync(LauncherStatusUrl);
                SetProgress(40);

                // A body of JSON null deserializes to null, which is turned into an exception so
                // it takes the offline path below.
                var statusResponse = JsonSerializer.Deserialize<LauncherStatusResponse>(json, JsonOptions)
                    ?? throw new Exception("The launcher server returned invalid information.");

                realmStatus = await realmService.GetStatusAsync();
                frostborneRealmOnline = realmStatus.Frostborne.Online;
                shadowmourneRealmOnline = realmStatus.Shadowmourne.Online;
                maintenanceActive = statusResponse.Maintenance;

                // Frostborne is selectable whenever there is no maintenance; Shadowmourne
                // additionally needs its realm online.
                ClassicRealmRadio.IsEnabled = !maintenanceActive;
                BotsRealmRadio.IsEnabled = shadowmourneRealmOnline && !maintenanceActive;

                // Setting IsChecked raises the radio's Checked event, so RealmRadio_Checked runs
                // and refreshes the status text and Play before this method continues.
                if (!shadowmourneRealmOnline && BotsRealmRadio.IsChecked == true)
                {
                    ClassicRealmRadio.IsChecked = true;
                }

                LauncherVersionText.Text = $"Beta {CurrentLauncherVersion}";
                UpdateDetailsText.Text =
                    $"Launcher {CurrentLauncherVersion} / " +
                    $"Server {statusResponse.LauncherVersion}\n" +
                    $"Client {statusResponse.ClientVersion}";
                SetProgress(70);

                // Maintenance ends the check early. statusCheckFinished is set, but Play stays
                // disabled, and UpdatePlayButtonAvailability would also keep it off because
                // maintenanceActive is true.
                if (maintenanceActive)
                {
                    LauncherStatusText.Text = string.IsNullOrWhiteSpace(statusResponse.Message)
                        ? "LannoTro is under maintenance."
                        : statusResponse.Message;

                    RealmStatusText.Text = "All LannoTro realms are unavailable.";
                    statusCheckFinished = true;
                    PlayButton.IsEnabled = false;
                    SetProgress(100);
                    return;
                }

                LauncherStatusText.Text = string.IsNullOrWhiteSpace(statusResponse.Message)
                    ? "LannoTro is ready."
                    : statusResponse.Message;

                // The flag must be true before UpdatePlayButtonAvailability runs, because that
                // method disables Play otherwise.
                statusCheckFinished = true;
                UpdateSelectedRealmStatus();
                UpdatePlayButtonAvailability();
                SetProgress(100);
            }
            catch (Exception ex)
            {
                // Keep Frostborne selectable if the status endpoint is unavailable.
                frostborneRealmOnline = true;
                // Any exception from either request or from parsing lands here. Shadowmourne is
                // treated as offline, and the exception message is shown as the offline reason.
                shadowmourneRealmOnline = false;
                maintenanceActive = false;
                statusCheckFinished = true;
                ClassicRealmRadio.IsEnabled = true;
                BotsRealmRadio.IsEnabled = false;

                if (BotsRealmRadio.IsChecked == true)
                {
                    ClassicRealmRadio.IsChecked = true;
                }

                LauncherStatusText.Text = "Could not reach the update server.";
                UpdateDetailsText.Text = $"Offline mode: {ex.Message}";
                RealmStatusText.Text = "Frostborne can still be launched.";
                // Progress returns to zero to signal the failed check, while statusCheckFinished
                // being true still lets Play be enabled for Frostborne.
                SetProgress(0);
                UpdatePlayButtonAvailability();
            }
        }

        /// <summary>
        /// Returns true only when the client is ready to launch: either every manifest file already
        /// verifies and the stored client version matches, or the listed files were downloaded and
        /// checked. Returns false for a run already in progress, maintenance, a launcher
        /// self-update that shuts the app down, or any failure, which is logged and shown in a
        /// message box. Callers treat false as a signal not to launch.
        /// </summary>
        private async Task<bool> CheckAndInstallUpdatesAsync(string wowPath)
        {
            if (updateInProgress)
            {
                return false;
            }

            updateInProgress = true;
            PlayButton.IsEnabled = false;

            var gameFolder = Path.GetDirectoryName(wowPath)
                ?? throw new Exception("The WoW folder could not be determined.");

            try
            {
                LauncherStatusText.Text = "Checking for updates...";
                UpdateDetailsText.Text = "Reading the LannoTro manifest...";
                SetProgress(5);

                var json = await HttpClient.GetStringAsync(ManifestUrl);

                var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions)
                    ?? throw new Exception("The update manifest is invalid.");

                WriteLog(
                    gameFolder,
                    $"Manifest downloaded. Launcher {manifest.LauncherVersion}, Client {manifest.ClientVersion}.");

                LauncherVersionText.Text = $"Beta {CurrentLauncherVersion}";

                // A manifest in maintenance mode also sets the shared flag, so Play stays disabled
                // afterwards through UpdatePlayButtonAvailability in the finally block.
                if (manifest.Maintenance)
                {
                    maintenanceActive = true;

                    LauncherStatusText.Text = string.IsNullOrWhiteSpace(manifest.Message)
                        ? "LannoTro is under maintenance."
                        : manifest.Message;

                    UpdateDetailsText.Text = "Updates and gameplay are currently disabled.";
                    SetProgress(100);
                    return false;
                }

                // True means the updater process was started and the application is shutting down,
                // so no client work should follow. This method then reports false so the caller
                // does not launch.
                if (await CheckAndStartLauncherUpdateAsync(gameFolder, manifest))
                {
                    return false;
                }

                SetProgress(15);

                // A missing or unreadable version.json reads as 0.0.0. That fails the comparison
                // unless the manifest also says 0.0.0, and so sends the client down the download
                // path.
                var localVersion = LoadLocalClientVersion(gameFolder);
                var versionMatches = string.Equals(
                    localVersion.ClientVersion,
                    manifest.ClientVersion,
                    StringComparison.OrdinalIgnoreCase);

                // Files are hashed even when the version matches. A single missing, wrong-size or
                // wrong-hash file makes the whole client count as needing an update.
                var filesAreValid = await ValidateManifestFilesAsync(gameFolder, manifest.Files);

                if (versionMatches && filesAreValid)
                {
                    LauncherStatusText.Text = "LannoTro is ready to play.";
                    UpdateDetailsText.Text =
                        $"Launcher {CurrentLauncherVersion}\n" +
                        $"Client {manifest.ClientVersion}\n" +
                        "All files verified.";

                    WriteLog(gameFolder, "Client files verified. No update required.");
                    SetProgress(100);
                    return true;
                }

                // An empty list passes validation, so reaching here with no files means only the
                // version differs and there is nothing to download.
                if (manifest.Files is null || manifest.Files.Count == 0)
                {
                    throw new Exception("An update is required, but the manifest contains no files.");
                }

                LauncherStatusText.Text = $"Updating client to {manifest.ClientVersion}...";

                // Every listed file is downloaded again, including ones that already verify.
                // Progress for this loop spans 15 to 95 percent and is computed in
                // DownloadManifestFileAsync.
                var totalFiles = manifest.Files.Count;

                for (var index = 0; index < totalFiles; index++)
                {
                    var file = manifest.Files[index];

                    UpdateDetailsText.Text =
                        $"Downloading {index + 1} of {totalFiles}\n{file.Path}";

                    WriteLog(gameFolder, $"Downloading client file: {file.Path}");
                    await DownloadManifestFileAsync(gameFolder, file, index, totalFiles);
                }

                // The new version is recorded only after every file has downloaded and verified,
                // so a failure midway leaves the old version in place and the next run retries.
                var updatedVersion = new LocalClientVersion
                {
                    LauncherVersion = CurrentLauncherVersion,
                    ClientVersion = manifest.ClientVersion,
                    UpdatedAt = DateTime.UtcNow.ToString("O")
                };

                SaveLocalClientVersion(gameFolder, updatedVersion);

                LauncherStatusText.Text = "Update completed successfully.";
                UpdateDetailsText.Text =
                    $"Launcher {CurrentLauncherVersion}\n" +
                    $"Client updated to {manifest.ClientVersion}.";

                WriteLog(gameFolder, $"Client update completed. Version {manifest.ClientVersion}.");
                SetProgress(100);
                return true;
            }
            catch (Exception ex)
            {
                LauncherStatusText.Text = "Update failed.";
                UpdateDetailsText.Text = ex.Message;
                WriteLog(gameFolder, $"Update failed: {ex}");
                SetProgress(0);

                MessageBox.Show(
                    "The LannoTro update could not be completed.\n\n" + ex.Message,
                    "LannoTro Updater",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }
            finally
            {
                // Runs on every exit path inside the try, including the maintenance and
                // self-update returns, so the guard flag is cleared and the buttons are
                // recomputed.
                updateInProgress = false;
                UpdatePlayButtonAvailability();
            }
        }

        /// <summary>
        /// Returns false when the manifest's launcher version is not newer or cannot be parsed.
        /// Otherwise it downloads and verifies the launcher zip into the game folder's
        /// LannoTro/Temp, starts LannoTroUpdater.exe from the launcher's own directory, shuts the
        /// application down and returns true. A newer listed version with no package, URL or hash
        /// throws, which CheckAndInstallUpdatesAsync reports as a failed update.
        /// </summary>
        private async Task<bool> CheckAndStartLauncherUpdateAsync(
            string gameFolder,
            UpdateManifest manifest)
        {
            if (!IsVersionNewer(manifest.LauncherVersion, CurrentLauncherVersion))
            {
                return false;
            }

            if (manifest.LauncherPackage is null)
            {
                throw new Exception(
                    $"Launcher {manifest.LauncherVersion} is required, but no launcher package is listed in the manifest.");
            }

            var package = manifest.LauncherPackage;

            if (string.IsNullOrWhiteSpace(package.Url) ||
                string.IsNullOrWhiteSpace(package.Sha256))
            {
                throw new Exception("The launcher update package is incomplete.");
            }

            // The updater must sit in the launcher's base directory, and its presence is checked
            // before any download starts.
            var updaterPath = Path.Combine(AppContext.BaseDirectory, "LannoTroUpdater.exe");

            if (!File.Exists(updaterPath))
            {
                throw new Exception(
                    "LannoTroUpdater.exe was not found here:\n" + updaterPath);
            }

            var tempFolder = Path.Combine(
                gameFolder,
                "LannoTro",
                "Temp");

            Directory.CreateDirectory(tempFolder);

            var packagePath = Path.Combine(
                tempFolder,
                $"launcher-{manifest.LauncherVersion}.zip");

            LauncherStatusText.Text =
                $"Launcher update {manifest.LauncherVersion} available.";
            UpdateDetailsText.Text =
                $"Current: {CurrentLauncherVersion}\n" +
                $"Available: {manifest.LauncherVersion}\n" +
                "Downloading launcher package...";

            WriteLog(
                gameFolder,
                $"Launcher update required: {CurrentLauncherVersion} -> {manifest.LauncherVersion}");

            await DownloadStandaloneFileAsync(
                package.Url,
                packagePath,
                package.Size,
                package.Sha256,
                "Launcher package");

            UpdateDetailsText.Text =
                "Launcher package verified.\nClosing launcher and installing update...";
            SetProgress(100);

            var launcherExecutable = Environment.ProcessPath
                ?? throw new Exception("The launcher executable path could not be determined.");

            var launcherFileName = Path.GetFileName(launcherExecutable);

            // Arguments are the process ID, the launcher directory, the package path and the
            // executable file name, with each path quoted. The trailing separator is trimmed
            // because a backslash just before a closing quote escapes that quote under Windows
            // command-line parsing, which would merge the following arguments.
            var startInfo = new ProcessStartInfo
            {
                FileName = updaterPath,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = true,
                Arguments =
                    $"{Environment.ProcessId} " +
                    $"\"{AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)}\" " +
                    $"\"{packagePath}\" " +
                    $"\"{launcherFileName}\""
            };

            Process.Start(startInfo);

            WriteLog(gameFolder, "Updater started. Launcher is shutting down.");
            // Shutdown is requested right after the updater starts, and the true result tells the
            // caller chain to stop.
            Application.Current.Shutdown();

            return true;
        }

        /// <summary>
        /// Streams a URL to destinationPath through a sibling .download file, updating progress for
        /// each 80 KB chunk. The file is moved into place only after its size matches (when
        /// expectedSize is positive) and its lowercase-hex SHA-256 matches. On a mismatch the
        /// temporary file is deleted and an exception is thrown. Network exceptions propagate to
        /// the caller, and any leftover .download file is deleted at the start of the next call.
        /// </summary>
        private async Task DownloadStandaloneFileAsync(
            string url,
            string destinationPath,
            long expectedSize,
            string expectedSha256,
            string displayName)
        {
            var temporaryPath = destinationPath + ".download";

            // The null-forgiving operator relies on destinationPath being built with Path.Combine
            // from a folder, which holds for both callers in this class.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);

            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            using (var response = await HttpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();

                // Content-Length is used when the server sends it; otherwise the caller's expected
                // size is used. If that is zero or less, the percentage stays at 0.
                var totalBytes = response.Content.Headers.ContentLength ?? expectedSize;

                await using var networkStream = await response.Content.ReadAsStreamAsync();

                await using var fileStream = new FileStream(
                    temporaryPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    81920,
                    true);

                var buffer = new byte[81920];
                long downloadedBytes = 0;
                int bytesRead;

                while ((bytesRead = await networkStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                    downloadedBytes += bytesRead;

                    // For example, 40,960,000 of 81,920,000 bytes gives 50.0, shown as 50%.
                    var percentage = totalBytes > 0
                        ? downloadedBytes * 100.0 / totalBytes
                        : 0.0;

                    SetProgress(percentage);

                    UpdateDetailsText.Text =
                        $"{displayName}\n{FormatBytes(downloadedBytes)} / {FormatBytes(totalBytes)}\n{percentage:0}%";
                }

                await fileStream.FlushAsync();
            }

            var fileInfo = new FileInfo(temporaryPath);

            // The size check is skipped when expectedSize is 0 or less; the hash check runs either
            // way.
            if (expectedSize > 0 && fileInfo.Length != expectedSize)
            {
                File.Delete(temporaryPath);
                throw new Exception($"{displayName} has the wrong size.");
            }

            var actualSha = await CalculateSha256Async(temporaryPath);

            if (!string.Equals(actualSha, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temporaryPath);
                throw new Exception($"{displayName} failed SHA-256 verification.");
            }

            // Overwrite is true so an earlier copy at the destination, such as a previously
            // downloaded package, is replaced.
            File.Move(temporaryPath, destinationPath, true);
        }

        /// <summary>
        /// Checks each listed file in order and stops at the first failure; a null or empty list
        /// counts as valid. Size is checked only when positive and the hash only when given, so an
        /// entry with neither just needs to exist. A path that GetSafeDestinationPath rejects
        /// throws into the caller's catch, and every hashed file is read in full.
        /// </summary>
        private async Task<bool> ValidateManifestFilesAsync(
            string gameFolder,
            List<ManifestFile>? files)
        {
            if (files is null || files.Count == 0)
            {
                return true;
            }

            foreach (var file in files)
            {
                var destinationPath = GetSafeDestinationPath(gameFolder, file.Path);

                if (!File.Exists(destinationPath))
                {
                    return false;
                }

                var fileInfo = new FileInfo(destinationPath);

                if (file.Size > 0 && fileInfo.Length != file.Size)
                {
                    return false;
                }

                if (!string.IsNullOrWhiteSpace(file.Sha256))
                {
                    var actualSha = await CalculateSha256Async(destinationPath);

                    if (!string.Equals(actualSha, file.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Downloads one manifest entry under the same temp-file, size and hash rules as
        /// DownloadStandaloneFileAsync. It validates the entry's path and URL first and reports
        /// progress across the whole file list.
        /// </summary>
        private async Task DownloadManifestFileAsync(
            string gameFolder,
            ManifestFile file,
            int fileIndex,
            int totalFiles)
        {
            if (string.IsNullOrWhiteSpace(file.Path))
            {
                throw new Exception("A manifest entry is missing its file path.");
            }

            if (string.IsNullOrWhiteSpace(file.Url))
            {
                throw new Exception($"No download URL exists for {file.Path}.");
            }

            // Resolved through GetSafeDestinationPath, so a manifest path that would leave the
            // game folder throws before anything is written.
            var destinationPath = GetSafeDestinationPath(gameFolder, file.Path);
            var destinationFolder = Path.GetDirectoryName(destinationPath);

            if (string.IsNullOrWhiteSpace(destinationFolder))
            {
                throw new Exception($"The destination folder is invalid for {file.Path}.");
            }

            Directory.CreateDirectory(destinationFolder);

            var temporaryDownloadPath = destinationPath + ".download";

            if (File.Exists(temporaryDownloadPath))
            {
                File.Delete(temporaryDownloadPath);
            }

            using (var response = await HttpClient.GetAsync(
                file.Url,
                HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();

                var totalBytes = response.Content.Headers.ContentLength ?? file.Size;

                await using var networkStream = await response.Content.ReadAsStreamAsync();

                await using var fileStream = new FileStream(
                    temporaryDownloadPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    useAsync: true);

                var buffer = new byte[81920];
                long downloadedBytes = 0;
                int bytesRead;

                while ((bytesRead = await networkStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                    downloadedBytes += bytesRead;

                    var filePercentage = totalBytes > 0
                        ? downloadedBytes * 100.0 / totalBytes
                        : 0.0;

                    // Maps this file's progress into the 15 to 95 band of the whole update, with
                    // 80 points split evenly across files. Example: file index 1 of 4 at 50% gives
                    // ((1 + 0.5) / 4) * 80 + 15 = 45.
                    var overallPercentage = ((fileIndex + (filePercentage / 100.0)) / totalFiles) * 80.0 + 15.0;

                    SetProgress(Math.Min(95, overallPercentage));

                    UpdateDetailsText.Text =
                        $"Downloading {fileIndex + 1} of {totalFiles}\n" +
                        $"{file.Path}\n" +
                        $"{FormatBytes(downloadedBytes)} / {FormatBytes(totalBytes)}\n" +
                        $"{filePercentage:0}%";
                }

                await fileStream.FlushAsync();
            }

            var downloadedFileInfo = new FileInfo(temporaryDownloadPath);

            // The exception message reports both sizes, so a truncated download shows up in the
            // update log.
            if (file.Size > 0 && downloadedFileInfo.Length != file.Size)
            {
                File.Delete(temporaryDownloadPath);

                throw new Exception(
                    $"{file.Path} has the wrong size. " +
                    $"Expected {file.Size} bytes but received {downloadedFileInfo.Length} bytes.");
            }

            if (!string.IsNullOrWhiteSpace(file.Sha256))
            {
                var actualSha = await CalculateSha256Async(temporaryDownloadPath);

                if (!string.Equals(actualSha, file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(temporaryDownloadPath);
                    throw new Exception($"Security verification failed for {file.Path}.");
                }
            }

            File.Move(temporaryDownloadPath, destinationPath, true);
        }

        /// <summary>
        /// Turns a manifest-relative path into a full path under gameFolder. Both slash styles
        /// become the platform separator, and leading separators are removed so Path.Combine does
        /// not treat the entry as rooted.
        /// </summary>
        private static string GetSafeDestinationPath(string gameFolder, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                throw new Exception("The update path is empty.");
            }

            var cleanedPath = relativePath
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);

            // A trailing separator is appended before the prefix test so that a sibling folder
            // sharing the name prefix fails: with a game folder of C:\Games\Client,
            // C:\Games\Client2\x.dll does not start with C:\Games\Client\.
            var fullGameFolder = Path.GetFullPath(gameFolder)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // GetFullPath collapses .. segments, so Data/../../x resolves above the game folder
            // and the check below throws.
            var destinationPath = Path.GetFullPath(
                Path.Combine(gameFolder, cleanedPath));

            // The comparison is case-insensitive, matching how Windows treats path casing.
            if (!destinationPath.StartsWith(fullGameFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception($"Unsafe update path blocked: {relativePath}");
            }

            return destinationPath;
        }

        /// <summary>
        /// Returns the hash as lowercase hex; comparisons elsewhere are case-insensitive, so
        /// manifest hashes in either case match.
        /// </summary>
        private static async Task<string> CalculateSha256Async(string filePath)
        {
            using var sha256 = SHA256.Create();

            // Shared read access lets other readers keep the file open while it is being hashed.
            await using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                81920,
                useAsync: true);

            var hashBytes = await sha256.ComputeHashAsync(stream);
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }

        /// <summary>
        /// A missing file or a read or parse error yields client 0.0.0, and a JSON null yields a
        /// new instance whose defaults are also 0.0.0.
        /// </summary>
        private static LocalClientVersion LoadLocalClientVersion(string gameFolder)
        {
            var versionPath = GetLocalVersionPath(gameFolder);

            if (!File.Exists(versionPath))
            {
                return new LocalClientVersion
                {
                    LauncherVersion = CurrentLauncherVersion,
                    ClientVersion = "0.0.0"
                };
            }

            try
            {
                var json = File.ReadAllText(versionPath);
                return JsonSerializer.Deserialize<LocalClientVersion>(json, JsonOptions)
                    ?? new LocalClientVersion();
            }
            catch
            {
                return new LocalClientVersion
                {
                    LauncherVersion = CurrentLauncherVersion,
                    ClientVersion = "0.0.0"
                };
            }
        }

        /// <summary>
        /// Overwrites version.json in full. Its one caller, CheckAndInstallUpdatesAsync, runs it
        /// only after all files have downloaded and verified.
        /// </summary>
        private static void SaveLocalClientVersion(string gameFolder, LocalClientVersion version)
        {
            var versionPath = GetLocalVersionPath(gameFolder);
            var versionFolder = Path.GetDirectoryName(versionPath);

            if (!string.IsNullOrWhiteSpace(versionFolder))
            {
                Directory.CreateDirectory(versionFolder);
            }

            var json = JsonSerializer.Serialize(version, JsonOptions);
            File.WriteAllText(versionPath, json);
        }

        /// <summary>
        /// Single location for version.json, used by both LoadLocalClientVersion and
        /// SaveLocalClientVersion.
        /// </summary>
        private static string GetLocalVersionPath(string gameFolder)
        {
            return Path.Combine(gameFolder, "LannoTro", "version.json");
        }

        /// <summary>
        /// Appends one line with a local-time timestamp to LannoTro/Logs/launcher.log in the game
        /// folder, creating the folder on demand.
        /// </summary>
        private static void WriteLog(string gameFolder, string message)
        {
            try
            {
                var logFolder = Path.Combine(gameFolder, "LannoTro", "Logs");
                Directory.CreateDirectory(logFolder);

                var logPath = Path.Combine(logFolder, "launcher.log");

                File.AppendAllText(
                    logPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch
            {
                // Logging must never stop the player from launching the game.
            }
        }

        /// <summary>
        /// Compares with System.Version, so parts compare numerically: 0.2.10 is newer than 0.2.1,
        /// where a string comparison would disagree. An unparsable value on either side, including
        /// an empty manifest field, returns false and so never triggers a launcher update.
        /// </summary>
        private static bool IsVersionNewer(string availableVersion, string currentVersion)
        {
            if (!Version.TryParse(availableVersion, out var available))
            {
                return false;
            }

            if (!Version.TryParse(currentVersion, out var current))
            {
                return false;
            }

            return available > current;
        }

        /// <summary>
        /// Shape of the status endpoint's JSON; CheckLauncherServerAsync reads Maintenance, Message
        /// and the two version strings from it.
        /// </summary>
        private sealed class LauncherStatusResponse
        {
            public bool Success { get; set; }
            public bool Maintenance { get; set; }
            public string LauncherVersion { get; set; } = string.Empty;
            public string ClientVersion { get; set; } = string.Empty;
            public string Message { get; set; } = string.Empty;
            public string CheckedAt { get; set; } = string.Empty;
            public RealmCollection? Realms { get; set; }
        }

        private sealed class RealmCollection
        {
            public RealmInformation? Classic { get; set; }
            public RealmInformation? Bots { get; set; }
        }

        private sealed class RealmInformation
        {
            public string Name { get; set; } = string.Empty;
            public bool Online { get; set; }
            public string Status { get; set; } = string.Empty;
        }

        /// <summary>
        /// Items of this type are assigned to LauncherNewsItems.ItemsSource, and the setters let
        /// LoadLauncherNewsAsync fill in defaults in place.
        /// </summary>
        public sealed class LauncherNewsItem
        {
            public int Id { get; set; }
            public string Title { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
            public string Summary { get; set; } = string.Empty;
            public string Date { get; set; } = string.Empty;
            public string Url { get; set; } = string.Empty;

            /// <summary>
            /// A Date that parses under the current culture is shown as the full month name, day
            /// and year; anything unparsable, such as an empty string, is shown unchanged.
            /// </summary>
            public string DisplayDate
            {
                get
                {
                    if (DateTime.TryParse(Date, out var parsedDate))
                    {
                        return parsedDate.ToString("MMMM d, yyyy");
                    }

                    return Date;
                }
            }
        }

        /// <summary>
        /// Files defaults to an empty list, but an explicit null in the JSON sets it to null, which
        /// is why callers check for both.
        /// </summary>
        private sealed class UpdateManifest
        {
            public string LauncherVersion { get; set; } = string.Empty;
            public string ClientVersion { get; set; } = string.Empty;
            public bool Maintenance { get; set; }
            public string Message { get; set; } = string.Empty;
            public LauncherPackage? LauncherPackage { get; set; }
            public List<ManifestFile>? Files { get; set; } = new List<ManifestFile>();
        }

        /// <summary>
        /// A Size of 0 or less skips the size check in DownloadStandaloneFileAsync, and Url and
        /// Sha256 must be non-blank or CheckAndStartLauncherUpdateAsync throws.
        /// </summary>
        private sealed class LauncherPackage
        {
            public string Url { get; set; } = string.Empty;
            public long Size { get; set; }
            public string Sha256 { get; set; } = string.Empty;
        }

        /// <summary>
        /// Path is relative to the game folder and passes through GetSafeDestinationPath. A Size of
        /// 0 or less, or a blank Sha256, disables that check for this entry.
        /// </summary>
        private sealed class ManifestFile
        {
            public string Path { get; set; } = string.Empty;
            public string Url { get; set; } = string.Empty;
            public long Size { get; set; }
            public string Sha256 { get; set; } = string.Empty;
        }

        /// <summary>
        /// Contents of version.json; the defaults make a freshly constructed instance read as
        /// client 0.0.0.
        /// </summary>
        private sealed class LocalClientVersion
        {
            public string LauncherVersion { get; set; } = CurrentLauncherVersion;
            public string ClientVersion { get; set; } = "0.0.0";
            public string UpdatedAt { get; set; } = string.Empty;
        }
        /// <summary>
        /// Asks for an executable, saves it through the settings service, then refreshes the
        /// background and buttons. A cancelled dialog or a rejected path leaves the previous
        /// selection untouched.
        /// </summary>
        private void SelectClientButton_Click(object sender, RoutedEventArgs e)
        {
            if (updateInProgress)
            {
                return;
            }

            var selectedPath = AskPlayerForWowExe();

            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return;
            }

            if (!TrySaveWowPath(selectedPath))
            {
                return;
            }

            ApplyLocalLauncherBackground(selectedPath);

            LauncherStatusText.Text = "LannoTro client selected.";
            UpdateDetailsText.Text = selectedPath;
            UpdatePlayButtonAvailability();
        }

        /// <summary>
        /// Runs the update check on demand, which hashes every manifest file and re-downloads them
        /// all if any fail. On success the ready text set by the update check is replaced with
        /// repair wording; on failure the update check has already shown its own error.
        /// </summary>
        private async void RepairButton_Click(object sender, RoutedEventArgs e)
        {
            if (updateInProgress)
            {
                return;
            }

            var wowPath = settingsService.LoadValidWowPath();

            if (string.IsNullOrWhiteSpace(wowPath) || !File.Exists(wowPath))
            {
                MessageBox.Show(
                    "Select an existing World of Warcraft client first, or install the LannoTro client.",
                    "LannoTro Repair",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var success = await CheckAndInstallUpdatesAsync(wowPath);

            if (success)
            {
                LauncherStatusText.Text = "Repair completed successfully.";
                UpdateDetailsText.Text = "All managed LannoTro files were verified.";
            }
        }

        /// <summary>
        /// Downloads the full client zip to the local application data folder and extracts it into
        /// a LannoTro folder under the chosen root. It then saves the executable found there and
        /// runs the manifest update check on it.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (updateInProgress)
            {
                return;
            }

            var dialog = new OpenFolderDialog
            {
                Title = "Choose where LannoTro should be installed",
                Multiselect = false
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            var installRoot = dialog.FolderName;

            if (string.IsNullOrWhiteSpace(installRoot))
            {
                return;
            }

            try
            {
                // Marks the window busy for the download and extraction; SetBusyState writes
                // updateInProgress, which every other handler checks.
                SetBusyState(true);

                var downloadsFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "EllaVo",
                    "Downloads");

                Directory.CreateDirectory(downloadsFolder);

                var packagePath = Path.Combine(
                    downloadsFolder,
                    "LannoTro_3.3.5a.zip");

                LauncherStatusText.Text = "Downloading LannoTro client...";
                UpdateDetailsText.Text =
                    "This is a large download. You may continue using your computer while it completes.";

                // Size and hash are verified before extraction, so a mismatch throws into the
                // catch below before anything is extracted.
                await DownloadStandaloneFileAsync(
                    ClientPackageUrl,
                    packagePath,
                    ClientPackageSize,
                    ClientPackageSha256,
                    "LannoTro client");

                LauncherStatusText.Text = "Extracting LannoTro client...";
                UpdateDetailsText.Text =
                    "Installing game files. This may take several minutes.";
                SetProgress(0);

                var extractionFolder = Path.Combine(installRoot, "LannoTro");
                Directory.CreateDirectory(extractionFolder);

                // Extraction runs on a thread-pool thread so the window stays responsive.
                // ExtractClientArchive touches no UI, and the progress bar stays at 0 while it
                // runs.
                await Task.Run(() =>
                {
                    ExtractClientArchive(packagePath, extractionFolder);
                });

                var installedWow = FindWowExecutable(extractionFolder);

                if (string.IsNullOrWhiteSpace(installedWow))
                {
                    throw new Exception("The archive extracted, but Wow.exe could not be found.");
                }

                // Saved directly rather than through TrySaveWowPath, so an ArgumentException from
                // the settings service is reported by the catch below as an installation failure.
                settingsService.SaveWowPath(installedWow);
                ApplyLocalLauncherBackground(installedWow);

                LauncherStatusText.Text = "LannoTro installed successfully.";
                UpdateDetailsText.Text = installedWow;
                SetProgress(100);

                // Busy state must be cleared here because CheckAndInstallUpdatesAsync returns
                // false at once while updateInProgress is true; without this the post-install
                // check would never run.
                SetBusyState(false);

                var successResult = await CheckAndInstallUpdatesAsync(installedWow);

                if (successResult)
                {
                    MessageBox.Show(
                        "LannoTro is installed, verified, and ready to play.",
                        "Installation Complete",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                LauncherStatusText.Text = "Installation failed.";
                UpdateDetailsText.Text = ex.Message;
                SetProgress(0);

                MessageBox.Show(
                    "LannoTro could not be installed.\n\n" + ex.Message,
                    "LannoTro Installer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Clearing again covers the failure path, and repeating it after the success path
                // has no further effect.
                SetBusyState(false);
                UpdatePlayButtonAvailability();
            }
        }

        /// <summary>
        /// Extracts every entry under destinationFolder, overwriting existing files. Each entry's
        /// resolved path must start with the destination plus a trailing separator, so an entry
        /// with .. segments or a rooted path throws before that entry is written, because
        /// Path.Combine returns a rooted second argument unchanged. Entries extracted before the
        /// throw stay on disk.
        /// </summary>
        private static void ExtractClientArchive(string packagePath, string destinationFolder)
        {
            using var archive = ZipFile.OpenRead(packagePath);

            var fullDestinationFolder =
                Path.GetFullPath(destinationFolder).TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar;

            foreach (var entry in archive.Entries)
            {
                var relativePath = entry.FullName
                    .Replace('/', Path.DirectorySeparatorChar)
                    .Replace('\\', Path.DirectorySeparatorChar);

                var extractionPath = Path.GetFullPath(
                    Path.Combine(destinationFolder, relativePath));

                if (!extractionPath.StartsWith(fullDestinationFolder, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception($"Unsafe archive path blocked: {entry.FullName}");
                }

                // Zip directory entries have an empty Name, so they only create their folder.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    Directory.CreateDirectory(extractionPath);
                    continue;
                }

                var parentFolder = Path.GetDirectoryName(extractionPath);

                if (!string.IsNullOrWhiteSpace(parentFolder))
                {
                    Directory.CreateDirectory(parentFolder);
                }

                entry.ExtractToFile(extractionPath, overwrite: true);
            }
        }

        /// <summary>
        /// Searches the whole extracted tree and picks the shortest matching path, which favours
        /// the copy nearest the root: LannoTro/Wow.exe wins over LannoTro/Backup/Wow.exe.
        /// Enumeration errors return null, which InstallButton_Click turns into an error.
        /// </summary>
        private static string? FindWowExecutable(string rootFolder)
        {
            try
            {
                return Directory
                    .EnumerateFiles(rootFolder, "Wow.exe", SearchOption.AllDirectories)
                    .OrderBy(path => path.Length)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the busy flag for long operations and disables the client buttons and realm radios
        /// while it is on. Leaving the busy state does not re-enable Play, so callers follow it
        /// with UpdatePlayButtonAvailability.
        /// </summary>
        private void SetBusyState(bool busy)
        {
            updateInProgress = busy;

            SelectClientButton.IsEnabled = !busy;
            RepairButton.IsEnabled = !busy;
            InstallButton.IsEnabled = !busy;
            ClassicRealmRadio.IsEnabled = !busy && !maintenanceActive;
            BotsRealmRadio.IsEnabled = !busy && !maintenanceActive && shadowmourneRealmOnline;

            if (busy)
            {
                PlayButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Checks run in order: a running operation, maintenance, an offline Shadowmourne
        /// selection, then the client path. A missing client prompts for one, and the update check
        /// must return true before the game starts, so a failed update or a maintenance manifest
        /// stops the launch.
        /// </summary>
        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (updateInProgress)
            {
                return;
            }

            if (maintenanceActive)
            {
                MessageBox.Show(
                    "LannoTro is currently under maintenance.",
                    "LannoTro Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (BotsRealmRadio.IsChecked == true && !shadowmourneRealmOnline)
            {
                MessageBox.Show(
                    "LannoTro - Shadowmourne is currently offline.",
                    "LannoTro Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var wowPath = settingsService.LoadValidWowPath();

            if (string.IsNullOrWhiteSpace(wowPath) || !File.Exists(wowPath))
            {
                var result = MessageBox.Show(
                    "LannoTro could not find a saved game client.\n\n" +
                    "Choose Yes to select an existing Wow.exe.\n" +
                    "Choose No to use the Install Game button.",
                    "Game Client Required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    wowPath = AskPlayerForWowExe();

                    // A path rejected by the settings service is cleared, so the existence check
                    // below ends the click.
                    if (!string.IsNullOrWhiteSpace(wowPath) && !TrySaveWowPath(wowPath))
                    {
                        wowPath = null;
                    }
                }

                if (string.IsNullOrWhiteSpace(wowPath) || !File.Exists(wowPath))
                {
                    LauncherStatusText.Text = "Select or install the game client.";
                    return;
                }
            }

            var success = await CheckAndInstallUpdatesAsync(wowPath);

            if (!success)
            {
                return;
            }

            LaunchWorldOfWarcraft(wowPath);
        }

        /// <summary>
        /// Overwrites Data/enUS/realmlist.wtf with the selected realm's line, then starts the
        /// executable with its own folder as the working directory. A missing realmlist file stops
        /// the launch with an error instead of creating the file.
        /// </summary>
        private void LaunchWorldOfWarcraft(string wowPath)
        {
            try
            {
                var gameFolder = Path.GetDirectoryName(wowPath)
                    ?? throw new Exception("The WoW folder could not be determined.");

                var realmlistPath = Path.Combine(
                    gameFolder,
                    "Data",
                    "enUS",
                    "realmlist.wtf");

                // The radio is read here, after the awaited update check, so the current selection
                // decides the realm.
                var selectedRealmlist = BotsRealmRadio.IsChecked == true
                    ? ShadowmourneRealmlist
                    : FrostborneRealmlist;

                if (!File.Exists(realmlistPath))
                {
                    MessageBox.Show(
                        "Could not find realmlist.wtf here:\n\n" + realmlistPath,
                        "LannoTro Launcher",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    LauncherStatusText.Text = "realmlist.wtf not found.";
                    return;
                }

                // WriteAllText replaces the whole file, discarding any other lines it held.
                File.WriteAllText(realmlistPath, selectedRealmlist);

                var selectedRealmName = BotsRealmRadio.IsChecked == true
                    ? "LannoTro - Shadowmourne"
                    : "LannoTro - Frostborne";

                WriteLog(gameFolder, $"Launching {selectedRealmName}.");

                LauncherStatusText.Text = "Launching World of Warcraft...";
                UpdateDetailsText.Text = $"Launching {selectedRealmName}";

                var startInfo = new ProcessStartInfo
                {
                    FileName = wowPath,
                    WorkingDirectory = gameFolder,
                    UseShellExecute = true
                };

                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not launch WoW.\n\n" + ex.Message,
                    "LannoTro Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                LauncherStatusText.Text = "Launch failed.";
            }
        }

        /// <summary>
        /// Both radios share this handler; Checked fires for the newly selected button, which is
        /// enough to refresh the text and Play.
        /// </summary>
        private void RealmRadio_Checked(object sender, RoutedEventArgs e)
        {
            UpdateSelectedRealmStatus();
            UpdatePlayButtonAvailability();
        }

        /// <summary>
        /// Writes the selected realm's online state and, when the last snapshot had counts, adds
        /// the population lines.
        /// </summary>
        private void UpdateSelectedRealmStatus()
        {
            if (BotsRealmRadio.IsChecked == true)
            {
                RealmStatusText.Text = (shadowmourneRealmOnline
                    ? "Selected: LannoTro - Shadowmourne — Online"
                    : "Selected: LannoTro - Shadowmourne — Offline")
                    + FormatRealmPopulation(realmStatus?.Shadowmourne);

                return;
            }

            RealmStatusText.Text = (frostborneRealmOnline
                ? "Selected: LannoTro - Frostborne — Online"
                : "Selected: LannoTro - Frostborne — Offline")
                + FormatRealmPopulation(realmStatus?.Frostborne);
        }

        /// <summary>
        /// Adds a line only for each count that is present. With 12 players and no bot count, it
        /// returns a newline followed by Players online: 12, and a null realm returns an empty
        /// string.
        /// </summary>
        private static string FormatRealmPopulation(RealmStatusInfo? realm)
        {
            var population = realm?.PlayersOnline is int players
                ? $"\nPlayers online: {players}"
                : string.Empty;

            if (realm?.BotsOnline is int bots)
            {
                population += $"\nBots online: {bots}";
            }

            return population;
        }

        /// <summary>
        /// Recomputes every button state from the shared flags and the saved path. Repair needs an
        /// existing client; Play does not, since PlayButton_Click prompts for one, but it needs a
        /// finished status check, no maintenance, no running operation and the selected realm
        /// online.
        /// </summary>
        private void UpdatePlayButtonAvailability()
        {
            var savedPath = settingsService.LoadValidWowPath();
            var clientExists = !string.IsNullOrWhiteSpace(savedPath) && File.Exists(savedPath);

            SelectClientButton.IsEnabled = !updateInProgress;
            InstallButton.IsEnabled = !updateInProgress;
            RepairButton.IsEnabled = !updateInProgress && clientExists;

            if (!statusCheckFinished || maintenanceActive || updateInProgress)
            {
                PlayButton.IsEnabled = false;
                return;
            }

            if (BotsRealmRadio.IsChecked == true)
            {
                PlayButton.IsEnabled = shadowmourneRealmOnline;
                return;
            }

            PlayButton.IsEnabled = frostborneRealmOnline;
        }

        private void WebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            OpenWebPage(WebsiteUrl);
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            OpenWebPage(RegisterUrl);
        }

        /// <summary>
        /// Returns null when the dialog is cancelled. CheckFileExists makes the dialog refuse names
        /// that do not exist, and the second filter accepts any executable name.
        /// </summary>
        private static string? AskPlayerForWowExe()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Locate your World of Warcraft 3.3.5a client",
                Filter = "World of Warcraft|Wow.exe;WoW.exe|Executable files|*.exe",
                FileName = "Wow.exe",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            return dialog.FileName;
        }

        /// <summary>
        /// Only an ArgumentException from SaveWowPath becomes a message box and a false result;
        /// other exceptions reach the caller.
        /// </summary>
        private bool TrySaveWowPath(string wowPath)
        {
            try
            {
                settingsService.SaveWowPath(wowPath);
                return true;
            }
            catch (ArgumentException ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "LannoTro Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return false;
            }
        }

        /// <summary>
        /// Opens the URL through the shell's default handler and shows an error box instead of
        /// throwing.
        /// </summary>
        private static void OpenWebPage(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Could not open the page.\n\n" + ex.Message,
                    "LannoTro Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clamps the value to 0 to 100 so callers can pass raw percentages: 120 shows as 100 and
        /// -5 as 0. Minimum and maximum are reset on each call.
        /// </summary>
        private void SetProgress(double value)
        {
            UpdateProgressBar.Minimum = 0;
            UpdateProgressBar.Maximum = 100;
            UpdateProgressBar.Value = Math.Max(0, Math.Min(100, value));
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or reaches GB, keeping up to two decimals:
        /// 1536 gives 1.5 KB and 5,368,709,120 gives 5 GB. Larger sizes stay in GB, and a negative
        /// value shows as Unknown.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 0)
            {
                return "Unknown";
            }

            string[] suffixes = ["B", "KB", "MB", "GB"];

            double size = bytes;
            var suffixIndex = 0;

            while (size >= 1024 && suffixIndex < suffixes.Length - 1)
            {
                size /= 1024;
                suffixIndex++;
            }

            return $"{size:0.##} {suffixes[suffixIndex]}";
        }
    }
}
