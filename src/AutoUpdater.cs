/*
 * Runs a borderless updater window that reads the installed version from a local file and fetches
 * a version list from the first mirror that answers. It then downloads each newer patch zip in
 * ascending order, extracts it over the startup folder and starts the game executable. Control
 * moves through chained calls rather than a loop: TryFetchVersionInfoAsync leads to
 * VersionInfoDownloadedSuccessfully and then DownloadAndUpdate. From there DownloadCompleted and
 * ExtractAndUpdate run, and ExtractAndUpdate calls DownloadAndUpdate again for the next version.
 * Shared fields (currentIndex, versionsToDownload, patchBaseUrlIndex, localVersion) carry progress
 * between these steps, and mirror failures advance an index and retry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MixMasterUpdater
{
    public class AutoUpdater : Form
    {
        /// <summary>
        /// Set on MouseDown and cleared on MouseUp; while true, MouseMove drags the borderless
        /// window.
        /// </summary>
        private bool dragging = false;
        /// <summary>
        /// Cursor position inside the form at MouseDown; the form moves by the cursor's offset from
        /// this point.
        /// </summary>
        private Point dragStartPoint = new Point(0, 0);
        /// <summary>
        /// Two-letter key into translations, chosen by SetLanguage; it falls back to "en" for any
        /// culture without a table.
        /// </summary>
        private string lang;

        /// <summary>
        /// Built in parallel by LoadUrlsFromConfig, so entry i of each list comes from the same
        /// base URL. They are walked by separate indexes, versionUrlIndex and patchBaseUrlIndex.
        /// </summary>
        private List<string> VersionUrls;
        private List<string> PatchBaseUrls;

        private const string ConfigFile = "mixmaster.cfg";

        /// <summary>
        /// Replaced (and the old one disposed) for every download attempt, so only the latest
        /// client's events reach the handlers.
        /// </summary>
        private WebClient webClient;
        /// <summary>
        /// Position in versionsToDownload of the patch being downloaded or extracted;
        /// ExtractAndUpdate advances it.
        /// </summary>
        private int currentIndex = 0;
        private int totalFilesToDownload = 0;
        /// <summary>
        /// Content-Length of the current zip, used only to show the total MB in progress text.
        /// </summary>
        private long totalDownloadSize = 0;
        /// <summary>
        /// Neither index is ever reset. A mirror that failed once is skipped for the rest of the
        /// run, and later patches start from the last mirror that was tried.
        /// </summary>
        private int versionUrlIndex = 0;
        private int patchBaseUrlIndex = 0;

        /// <summary>
        /// Message tables per language, all with the same keys. Entries with {0}/{1}/{2} are
        /// string.Format templates; the system_* entries are written to the log.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>
        {
            {
                "en", new Dictionary<string, string>
                {
                    {"error_server", "Could not connect to servers, please download the package manually"},
                    {"error_download", "Could not download the file, please try again later"},
                    {"error_extract", "Error extracting files: {0}"},
                    {"error_launch", "Error launching the game: {0}"},
                    {"connecting", "Connected to server"},
                    {"downloading", "Downloading updates..."},
                    {"downloading_file", "{0}.zip..."},
                    {"downloading_progress", "Downloading {0:F2}MB / {1:F2}MB - Speed: {2:F2} KB/s"},
                    {"extracting", "Extracting {0}.zip..."},
                    {"completed", "Completed!"},
                    {"manual_patch_url", "https://downloads.example/download/?manualpatch"},
                    {"disk_space_error", "Not enough disk space to proceed!"},
                    {"cancel", "Cancel"},
                    {"system_no_servers", "No servers left to try. Exiting..."},
                    {"system_attempt_down", "Attempting to download version info from: {0}"},
                    {"system_failed_fetch", "Failed to fetch version info: {0}"},
                    {"system_download_update_err", "DownloadAndUpdate error: {0}"},
                    {"system_all_updates_done", "All updates done. Launching Mixer.exe"},
                    {"system_launch_mixer_err", "LaunchMixer error: {0}"}
                }
            },
            {
                "pt", new Dictionary<string, string>
                {
                    {"error_server", "Não foi possível conectar aos servidores, baixe o pacote manualmente"},
                    {"error_download", "Não foi possível baixar o arquivo, tente novamente mais tarde"},
                    {"error_extract", "Erro ao extrair arquivos: {0}"},
                    {"error_launch", "Erro ao iniciar o jogo: {0}"},
                    {"connecting", "Conectando ao servidor"},
                    {"downloading", "Baixando atualizações..."},
                    {"downloading_file", "{0}.zip..."},
                    {"downloading_progress", "Baixando {0:F2}MB / {1:F2}MB - Velocidade: {2:F2} KB/s"},
                    {"extracting", "Extraindo {0}.zip..."},
                    {"completed", "Finalizado!"},
                    {"manual_patch_url", "https://downloads.example/download/?manualpatch"},
                    {"disk_space_error", "Espaço em disco insuficiente para prosseguir!"},
                    {"cancel", "Cancelar"},
                    {"system_no_servers", "Não há mais servidores para tentar. Saindo..."},
                    {"system_attempt_down", "Tentando baixar informações de versão de: {0}"},
                    {"system_failed_fetch", "Falha ao obter informações de versão: {0}"},
                    {"system_download_update_err", "Erro no DownloadAndUpdate: {0}"},
                    {"system_all_updates_done", "Todas as atualizações concluídas. Iniciando Mixer.exe"},
                    {"system_launch_mixer_err", "Erro ao iniciar o Mixer.exe: {0}"}
                }
            },
            {
                "ja", new Dictionary<string, string>
                {
                    {"error_server", "サーバーに接続できません。手動でダウンロードしてください"},
                    {"error_download", "ファイルをダウンロードできません。後でもう一度お試しください"},
                    {"error_extract", "ファイルの解凍エラー: {0}"},
                    {"error_launch", "ゲーム起動エラー: {0}"},
                    {"connecting", "サーバーに接続しました"},
                    {"downloading", "アップデートをダウンロード中..."},
                    {"downloading_file", "{0}.zip..."},
                    {"downloading_progress", "{0:F2}MB / {1:F2}MB をダウンロード中 - 速度: {2:F2} KB/s"},
                    {"extracting", "{0}.zip を解凍中..."},
                    {"completed", "完了しました！"},
                    {"manual_patch_url", "https://downloads.example/download/?manualpatch"},
                    {"disk_space_error", "ディスクスペースが不足しています！"},
                    {"cancel", "キャンセル"},
                    {"system_no_servers", "試せるサーバーがもうありません。終了します…"},
                    {"system_attempt_down", "バージョン情報をダウンロードしようとしています: {0}"},
                    {"system_failed_fetch", "バージョン情報の取得に失敗しました: {0}"},
                    {"system_download_update_err", "DownloadAndUpdateエラー: {0}"},
                    {"system_all_updates_done", "すべての更新が完了しました。Mixer.exe を起動します"},
                    {"system_launch_mixer_err", "Mixer.exe 起動エラー: {0}"}
                }
            },
            {
                "ko", new Dictionary<string, string>
                {
                    {"error_server", "서버에 연결할 수 없습니다. 수동으로 다운로드 해주세요"},
                    {"error_download", "파일을 다운로드할 수 없습니다. 나중에 다시 시도하십시오"},
                    {"error_extract", "파일 추출 오류: {0}"},
                    {"error_launch", "게임 실행 오류: {0}"},
                    {"connecting", "서버에 연결되었습니다"},
                    {"downloading", "업데이트 다운로드 중..."},
                    {"downloading_file", "{0}.zip..."},
                    {"downloading_progress", "{0:F2}MB / {1:F2}MB 다운로드 중 - 속도: {2:F2} KB/s"},
                    {"extracting", "{0}.zip 추출 중..."},
                    {"completed", "완료!"},
                    {"manual_patch_url", "https://downloads.example/download/?manualpatch"},
                    {"disk_space_error", "디스크 공간이 부족합니다!"},
                    {"cancel", "취소"},
                    {"system_no_servers", "시도할 서버가 더 이상 없습니다. 종료합니다..."},
                    {"system_attempt_down", "버전 정보를 다운로드 시도 중: {0}"},
                    {"system_failed_fetch", "버전 정보를 가져오는데 실패했습니다: {0}"},
                    {"system_download_update_err", "DownloadAndUpdate 오류: {0}"},
                    {"system_all_updates_done", "모든 업데이트가 완료되었습니다. Mixer.exe 실행"},
                    {"system_launch_mixer_err", "Mixer.exe 실행 오류: {0}"}
                }
            },
            {
                "zh", new Dictionary<string, string>
                {
                    {"error_server", "无法连接到服务器，请手动下载"},
                    {"error_download", "无法下载文件，请稍后再试"},
                    {"error_extract", "解压文件错误: {0}"},
                    {"error_launch", "启动游戏时出错: {0}"},
                    {"connecting", "已连接到服务器"},
                    {"downloading", "正在下载更新..."},
                    {"downloading_file", "{0}.zip..."},
                    {"downloading_progress", "正在下载 {0:F2}MB / {1:F2}MB - 速度: {2:F2} KB/s"},
                    {"extracting", "正在解压 {0}.zip..."},
                    {"completed", "完成！"},
                    {"manual_patch_url", "https://downloads.example/download/?manualpatch"},
                    {"disk_space_error", "磁盘空间不足！"},
                    {"cancel", "取消"},
                    {"system_no_servers", "没有可尝试的服务器。正在退出..."},
                    {"system_attempt_down", "正在尝试下载版本信息：{0}"},
                    {"system_failed_fetch", "获取版本信息失败：{0}"},
                    {"system_download_update_err", "DownloadAndUpdate错误：{0}"},
                    {"system_all_updates_done", "所有更新完成。正在启动Mixer.exe"},
                    {"system_launch_mixer_err", "启动Mixer.exe时出错：{0}"}
                }
            },
            {
                "fr", new Dictionary<string, string>
                {
                    {"error_server", "Impossible de se connecter aux serveurs, veuillez télécharger manuellement"},
                    {"error_download", "Impossible de télécharger le fichier, réessayez plus tard"},
                    {"error_extract", "Erreur d'extraction: {0}"},
                    {"error_launch", "Erreur lors du lancement du jeu: {0}"},
                    {"connecting", "Connecté au serveur"},
                    {"downloading", "Téléchargement des mises à jour..."},
                    {"downloading_file", "{0}.zip..."},
                    {"downloading_progress", "Téléchargement de {0:F2}MB / {1:F2}MB - Vitesse: {2:F2} KB/s"},
                    {"extracting", "Extraction de {0}.zip..."},
                    {"completed", "Terminé!"},
                    {"manual_patch_url", "https://downloads.example/download/?manualpatch"},
                    {"disk_space_error", "Espace disque insuffisant!"},
                    {"cancel", "Annuler"},
                    {"system_no_servers", "Plus aucun serveur disponible. Fermeture..."},
                    {"system_attempt_down", "Tentative de téléchargement des infos de version depuis : {0}"},
                    {"system_failed_fetch", "Échec de la récupération des infos de version : {0}"},
                    {"system_download_update_err", "Erreur de DownloadAndUpdate : {0}"},
                    {"system_all_updates_done", "Toutes les mises à jour sont terminées. Lancement de Mixer.exe"},
                    {"system_launch_mixer_err", "Erreur lors du lancement de Mixer.exe : {0}"}
                }
            },
        };

        /// <summary>
        /// Version number without its "ver" prefix; "0" means no config file, so every server
        /// version compares as newer.
        /// </summary>
        private string localVersion = "0";
        /// <summary>
        /// Filled in ascending version order, so patches are applied oldest first.
        /// </summary>
        private List<string> versionsToDownload = new List<string>();
        /// <summary>
        /// Restarted for each file; DownloadProgressChanged divides by its elapsed time to get the
        /// speed.
        /// </summary>
        private Stopwatch downloadTimer = new Stopwatch();

        /// <summary>
        /// The order matters: controls must exist before SetLanguage and HideUIElements touch them.
        /// The tray icon is stored after InitializeComponent.
        /// </summary>
        public AutoUpdater(NotifyIcon trayIcon)
        {
            this.InitializeComponent();
            this.trayIcon = trayIcon;
            SetLanguage();
            HideUIElements();
            LoadUrlsFromConfig();
        }

        /// <summary>
        /// Sets the TLS versions for ServicePointManager once for the whole process, before any
        /// instance issues a request.
        /// </summary>
        static AutoUpdater()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
        }

        public AutoUpdater()
        {
            this.InitializeComponent();
            SetLanguage();
            HideUIElements();
            LoadUrlsFromConfig();
        }

        /// <summary>
        /// base.OnLoad raises Load, so AutoUpdater_Load sets the cancel text first. CheckForUpdates
        /// then starts without being awaited, and the form stays responsive.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            CheckForUpdates();
        }

        /// <summary>
        /// Reads one base URL per line from urls.cfg next to the executable, trimmed, with blank
        /// lines dropped. A missing or empty file falls back to one built-in base. Each base yields
        /// a version-list URL and a patch folder URL under the same path.
        /// </summary>
        private void LoadUrlsFromConfig()
        {
            string path = Path.Combine(Application.StartupPath, "urls.cfg");
            List<string> baseUrls;
            if (!File.Exists(path))
            {
                baseUrls = new List<string> { "https://gamedata.example" };
            }
            else
            {
                baseUrls = File.ReadAllLines(path)
                    .Select(line => line.Trim())
                    .Where(line => !string.IsNullOrEmpty(line))
                    .ToList();
                if (baseUrls.Count == 0)
                {
                    baseUrls.Add("https://gamedata.example");
                }
            }

            VersionUrls = new List<string>();
            PatchBaseUrls = new List<string>();
            foreach (string baseUrl in baseUrls)
            {
                string versionUrl = baseUrl + "/mixmaster/pub/mixmaster/patch/version_info.lit";
                string patchBaseUrl = baseUrl + "/mixmaster/pub/mixmaster/patch/";
                VersionUrls.Add(versionUrl);
                PatchBaseUrls.Add(patchBaseUrl);
            }
        }

        private void SetLanguage()
        {
            // For example, a pt-BR culture gives "pt", which has a table; an unlisted language
            // such as "de" uses English.
            string langCode = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            lang = translations.ContainsKey(langCode) ? langCode : "en";
        }

        /// <summary>
        /// Progress controls stay hidden unless there is something to download, so an up-to-date
        /// run shows only the connecting text before the game starts.
        /// </summary>
        private void HideUIElements()
        {
            filesLabel.Visible = false;
            progressBar1.Visible = false;
            progressBar2.Visible = false;
            lblFileName.Visible = false;
            statusLabel.Visible = false;
        }

        /// <summary>
        /// The config holds text like "ver105"; removing "ver" and trimming leaves "105".
        /// ConfigFile is a relative path, so it resolves against the current working directory.
        /// </summary>
        private async void CheckForUpdates()
        {
            Logger.Log("Checking for updates...");
            if (File.Exists(ConfigFile))
            {
                localVersion = File.ReadAllText(ConfigFile).Replace("ver", "").Trim();
            }
            else
            {
                localVersion = "0";
            }

            await TryFetchVersionInfoAsync();
        }

        /// <summary>
        /// Tries mirrors one at a time by recursion. Any exception, including a non-success HTTP
        /// status raised by HttpHelper, advances versionUrlIndex and calls this method again. Once
        /// the index passes the last mirror, the user is told, the manual-download page is opened
        /// through the shell and the application exits.
        /// </summary>
        private async Task TryFetchVersionInfoAsync()
        {
            if (versionUrlIndex >= VersionUrls.Count)
            {
                Logger.Log(translations[lang]["system_no_servers"]);
                MessageBox.Show(translations[lang]["error_server"], "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                try
                {
                    // UseShellExecute lets Windows open the URL in the default browser instead of
                    // treating it as an executable.
                    Process.Start(new ProcessStartInfo { FileName = translations[lang]["manual_patch_url"], UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format(translations[lang]["system_failed_fetch"], ex.Message));
                    MessageBox.Show("Erro ao abrir o navegador: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                Application.Exit();
                return;
            }

            tryUrl.Text = translations[lang]["connecting"];
            try
            {
                string currentVersionUrl = VersionUrls[versionUrlIndex];
                Logger.Log(string.Format(translations[lang]["system_attempt_down"], currentVersionUrl));
                // Awaiting here resumes on the UI thread, so VersionInfoDownloadedSuccessfully can
                // touch controls directly.
                string data = await HttpHelper.DownloadStringAsync(currentVersionUrl);
                VersionInfoDownloadedSuccessfully(data);
            }
            catch (Exception ex)
            {
                Logger.Log(string.Format(translations[lang]["system_failed_fetch"], ex.Message));
                versionUrlIndex++;
                await TryFetchVersionInfoAsync();
            }
        }

        private void VersionInfoDownloadedSuccessfully(string data)
        {
            string[] lines = ParseVersionData(data);
            versionsToDownload.Clear();
            foreach (string line in lines)
            {
                string serverVersion = line.Split('\t')[0];
                if (CompareVersions(serverVersion, localVersion) > 0)
                {
                    versionsToDownload.Add(serverVersion);
                }
            }

            totalFilesToDownload = versionsToDownload.Count;
            if (totalFilesToDownload > 0)
            {
                filesLabel.Visible = true;
                progressBar1.Visible = true;
                progressBar2.Visible = true;
                lblFileName.Visible = true;
                statusLabel.Visible = true;

                currentIndex = 0;
                filesLabel.Text = $"0/{totalFilesToDownload}";

                if (!HasEnoughDiskSpace(versionsToDownload))
                {
                    MessageBox.Show(translations[lang]["disk_space_error"], "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Logger.Log("Not enough disk space. Exiting...");
                    Application.Exit();
                    return;
                }

                // Only the first patch is started here; ExtractAndUpdate chains the rest.
                DownloadAndUpdate(versionsToDownload[currentIndex]);
            }
            else
            {
                LaunchMixer();
            }
        }

        /// <summary>
        /// Splitting on both CR and LF with empty entries removed handles LF and CRLF files alike.
        /// Lines are sorted ascending by their version field.
        /// </summary>
        private string[] ParseVersionData(string data)
        {
            string[] lines = data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Array.Sort(lines, (a, b) => CompareVersions(a.Split('\t')[0], b.Split('\t')[0]));
            return lines;
        }

        /// <summary>
        /// Compares numeric strings without parsing. Leading zeros are stripped, then a longer
        /// string is larger, and equal lengths compare by character. For example, "0012" vs "9"
        /// becomes "12" vs "9", and length 2 &gt; 1 gives a positive result. This matches numeric
        /// order only for digit strings.
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            a = a.TrimStart('0');
            b = b.TrimStart('0');
            return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
        }

        /// <summary>
        /// Downloads one patch zip from the current patch mirror. On any failure it advances
        /// patchBaseUrlIndex and calls itself for the same version. When mirrors run out it shows
        /// an error and returns, leaving the form open with no further steps.
        /// </summary>
        private async void DownloadAndUpdate(string version)
        {
            if (patchBaseUrlIndex >= PatchBaseUrls.Count)
            {
                Logger.Log(translations[lang]["system_download_update_err"]);
                MessageBox.Show(translations[lang]["error_download"], "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // For version 105 this is the patch base followed by "105/105.zip"; the local copy is
            // "105.zip" in the startup folder.
            string zipUrl = $"{PatchBaseUrls[patchBaseUrlIndex]}{version}/{version}.zip";
            string zipFile = Path.Combine(Application.StartupPath, version + ".zip");

            tryUrl.Text = translations[lang]["downloading"];
            lblFileName.Text = string.Format(translations[lang]["downloading_file"], version);

            webClient?.Dispose();
            webClient = new WebClient();
            webClient.DownloadProgressChanged += DownloadProgressChanged;
            webClient.DownloadFileCompleted += DownloadCompleted;

            try
            {
                await Task.Run(() =>
                {
                    try
                    {
                        // Opens and closes a read stream only so the response headers, including
                        // Content-Length, are filled in. It runs on a worker thread so the
                        // blocking request does not freeze the UI.
                        webClient.OpenRead(zipUrl).Close();
                        totalDownloadSize = Convert.ToInt64(webClient.ResponseHeaders["Content-Length"]);
                        downloadTimer.Restart();
                        // DownloadFileAsync is started on the UI thread through Invoke, so
                        // WebClient raises its progress and completion events there and the
                        // handlers can update controls. The version is passed as UserState so
                        // DownloadCompleted knows which file finished.
                        Invoke((MethodInvoker)(() => webClient.DownloadFileAsync(new Uri(zipUrl), zipFile, version)));
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(string.Format(translations[lang]["system_download_update_err"], ex.Message));
                        patchBaseUrlIndex++;
                        // The retry is marshalled back to the UI thread because DownloadAndUpdate
                        // touches labels.
                        Invoke((MethodInvoker)(() => DownloadAndUpdate(version)));
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Log(string.Format(translations[lang]["system_download_update_err"], ex.Message));
                patchBaseUrlIndex++;
                DownloadAndUpdate(version);
            }
        }

        /// <summary>
        /// Converts bytes to MB by dividing by 1,048,576. Speed adds one second to the elapsed time
        /// so the divisor is never zero at the start. For example, 2048 KB after 1 s reports 1024
        /// KB/s.
        /// </summary>
        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            double totalMB = totalDownloadSize / 1048576.0;
            double receivedMB = e.BytesReceived / 1048576.0;
            double speedKBs = (e.BytesReceived / 1024.0) / (downloadTimer.Elapsed.TotalSeconds + 1.0);

            progressBar1.Value = e.ProgressPercentage;
            statusLabel.Text = string.Format(translations[lang]["downloading_progress"], receivedMB, totalMB, speedKBs);
        }

        /// <summary>
        /// On error, the same version is retried on the next mirror. Otherwise extraction runs on a
        /// worker thread, so ExtractAndUpdate must marshal every UI change through Invoke.
        /// </summary>
        private async void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                patchBaseUrlIndex++;
                Logger.Log(string.Format(translations[lang]["system_download_update_err"], e.Error.Message));
                DownloadAndUpdate((string)e.UserState);
                return;
            }

            string version = (string)e.UserState;
            string zipFile = Path.Combine(Application.StartupPath, version + ".zip");
            statusLabel.Text = string.Format(translations[lang]["extracting"], version);

            await Task.Run(() => ExtractAndUpdate(zipFile, version));
        }

        /// <summary>
        /// Extracts with overwrite into the startup folder, deletes the zip, then records the
        /// version in the config. The version is recorded only after extraction succeeds, so an
        /// interrupted run re-downloads that patch. On an exception the chain stops after an error
        /// box, and neither the next patch nor the game is started.
        /// </summary>
        private void ExtractAndUpdate(string zipFile, string version)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipFile, Application.StartupPath, true);
                File.Delete(zipFile);
                File.WriteAllText(ConfigFile, "ver" + version);
                localVersion = version;

                int downloadedFilesCount = currentIndex + 1;
                filesLabel.Invoke((MethodInvoker)(() =>
                {
                    filesLabel.Text = $"{downloadedFilesCount}/{totalFilesToDownload}";
                }));

                // Overall progress as a whole-number percentage. For example, 2 of 3 patches gives
                // 200 / 3 = 66.
                int progressValue = downloadedFilesCount * 100 / totalFilesToDownload;
                progressBar2.Invoke((MethodInvoker)(() =>
                {
                    progressBar2.Value = Math.Min(progressValue, 100);
                }));

                currentIndex++;
                if (currentIndex < versionsToDownload.Count)
                {
                    // Next patch; currentIndex is read inside the invoked delegate after it has
                    // already been incremented above.
                    Invoke((MethodInvoker)(() => DownloadAndUpdate(versionsToDownload[currentIndex])));
                }
                else
                {
                    statusLabel.Invoke((MethodInvoker)(() =>
                    {
                        statusLabel.Text = translations[lang]["completed"];
                    }));
                    Logger.Log(translations[lang]["system_all_updates_done"]);
                    // Passed as a method group so LaunchMixer runs on the UI thread.
                    Invoke((MethodInvoker)LaunchMixer);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(string.Format(translations[lang]["system_download_update_err"], ex.Message));
                MessageBox.Show(string.Format(translations[lang]["error_extract"], ex.Message), "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Assumes about 30 MiB per patch. For example, 3 patches need 3 × 31,457,280 = 94,371,840
        /// bytes. It returns true when the path has no root or the drive is not ready, so the check
        /// only blocks when free space is known to be short.
        /// </summary>
        private bool HasEnoughDiskSpace(List<string> versionsNeeded)
        {
            long approxSpaceNeeded = versionsNeeded.Count * 30L * 1024L * 1024L;
            string drive = Path.GetPathRoot(Application.StartupPath);
            if (string.IsNullOrEmpty(drive))
            {
                return true;
            }
            DriveInfo driveInfo = new DriveInfo(drive);
            if (driveInfo.IsReady && driveInfo.AvailableFreeSpace < approxSpaceNeeded)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts start.exe from the working directory, then exits. The application exits on
        /// failure too, after showing the error.
        /// </summary>
        private void LaunchMixer()
        {
            Logger.Log(translations[lang]["system_all_updates_done"]);
            try
            {
                Process.Start("start.exe");
                Application.Exit();
            }
            catch (Exception ex)
            {
                Logger.Log(string.Format(translations[lang]["system_launch_mixer_err"], ex.Message));
                MessageBox.Show(string.Format(translations[lang]["error_launch"], ex.Message), "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
        }

        /// <summary>
        /// The position in e is relative to the form; since the form follows the cursor, that
        /// offset stays constant while dragging.
        /// </summary>
        private void AutoUpdater_MouseDown(object sender, MouseEventArgs e)
        {
            dragging = true;
            dragStartPoint = new Point(e.X, e.Y);
        }

        private void AutoUpdater_MouseMove(object sender, MouseEventArgs e)
        {
            if (dragging)
            {
                Left += e.X - dragStartPoint.X;
                Top += e.Y - dragStartPoint.Y;
            }
        }

        private void AutoUpdater_MouseUp(object sender, MouseEventArgs e)
        {
            dragging = false;
        }

        /// <summary>
        /// Exits at once, even mid-download or mid-extraction.
        /// </summary>
        private void lblCancel_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void AutoUpdater_Load(object sender, EventArgs e)
        {
            lblCancel.Text = translations[lang]["cancel"];
        }

        /// <summary>
        /// Standard designer disposal of the components container; webClient is not part of that
        /// container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer-generated code

        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.ProgressBar progressBar2;
        private System.Windows.Forms.Label filesLabel;
        private System.Windows.Forms.Label tryUrl;
        private System.Windows.Forms.Label lblFileName;
        private System.Windows.Forms.NotifyIcon trayIcon;
        private System.ComponentModel.IContainer components;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label lblver;
        private System.Windows.Forms.Label lblCancel;
        private System.Windows.Forms.PictureBox pictureBox2;

        /// <summary>
        /// Builds the controls and applies their layout from the form's resources. It also wires
        /// the Load, mouse and cancel-click handlers that the code above depends on.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AutoUpdater));
            this.statusLabel = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.progressBar2 = new System.Windows.Forms.ProgressBar();
            this.filesLabel = new System.Windows.Forms.Label();
            this.tryUrl = new System.Windows.Forms.Label();
            this.lblFileName = new System.Windows.Forms.Label();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblver = new System.Windows.Forms.Label();
            this.lblCancel = new System.Windows.Forms.Label();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.BackColor = System.Drawing.Color.FromArgb(50, 50, 50, 50);
            this.statusLabel.ForeColor = System.Drawing.Color.White;
            this.statusLabel.Name = "statusLabel";
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            resources.ApplyResources(this.progressBar2, "progressBar2");
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            resources.ApplyResources(this.filesLabel, "filesLabel");
            this.filesLabel.BackColor = System.Drawing.Color.FromArgb(50, 50, 50, 50);
            this.filesLabel.ForeColor = System.Drawing.Color.White;
            this.filesLabel.Name = "filesLabel";
            resources.ApplyResources(this.tryUrl, "tryUrl");
            this.tryUrl.BackColor = System.Drawing.Color.Transparent;
            this.tryUrl.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.tryUrl.Name = "tryUrl";
            resources.ApplyResources(this.lblFileName, "lblFileName");
            this.lblFileName.BackColor = System.Drawing.Color.Transparent;
            this.lblFileName.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.lblFileName.Name = "lblFileName";
            this.pictureBox1.Image = global::MixMasterUpdater.Properties.Resources.patch_notes;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            resources.ApplyResources(this.lblver, "lblver");
            this.lblver.BackColor = System.Drawing.Color.FromArgb(70, 70, 70, 70);
            this.lblver.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.lblver.Name = "lblver";
            resources.ApplyResources(this.lblCancel, "lblCancel");
            this.lblCancel.BackColor = System.Drawing.Color.Transparent;
            this.lblCancel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblCancel.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.lblCancel.Name = "lblCancel";
            this.lblCancel.Click += new System.EventHandler(this.lblCancel_Click);
            this.pictureBox2.Image = global::MixMasterUpdater.Properties.Resources.dradevo_bottom_logo;
            resources.ApplyResources(this.pictureBox2, "pictureBox2");
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.TabStop = false;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            this.Controls.Add(this.pictureBox2);
            this.Controls.Add(this.lblCancel);
            this.Controls.Add(this.lblver);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.lblFileName);
            this.Controls.Add(this.tryUrl);
            this.Controls.Add(this.filesLabel);
            this.Controls.Add(this.progressBar2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.statusLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "AutoUpdater";
            this.Load += new System.EventHandler(this.AutoUpdater_Load);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.AutoUpdater_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.AutoUpdater_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.AutoUpdater_MouseUp);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }

    /// <summary>
    /// Shares one HttpClient for all version-list requests instead of creating one per call.
    /// </summary>
    public static class HttpHelper
    {
        private static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// EnsureSuccessStatusCode throws for any non-2xx response. The caller treats that like a
        /// network failure and moves to the next mirror.
        /// </summary>
        public static async Task<string> DownloadStringAsync(string url)
        {
            HttpResponseMessage response = await client.GetAsync(url);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
    }
}
