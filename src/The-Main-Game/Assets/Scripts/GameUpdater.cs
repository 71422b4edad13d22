using System.Collections;
using System.IO;
using System.Diagnostics;
using System;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
using System.Threading.Tasks;
using System.Net;
using System.IO.Compression;


/// <summary>
/// Handles the selected game. URLs are built from rawUrl or releasesUrl plus currentGame. The
/// installed version is read from the game's folder beside the launcher and compared with the
/// remote version.
/// </summary>
public class GameUpdater : MonoBehaviour
{
    public Image splashImage; // Компонент Image для отображения заставки
    public TextMeshProUGUI version_txt; // текст версии
    public TextMeshProUGUI description_txt; // текст описания 
    public Button updateButton; // Кнопка для запуска обновления
    public Button playButton; // Кнопка для запуска игры

    public string installationPath; // Путь к папке с игрой

    public Slider progressBar; // Компонент Slider для отображения прогресса
    public TextMeshProUGUI progressText; // TextMeshProUGUI для отображения процента загрузки
    private string splashImageUrl; // URL заставки
    private string versionUrl; // URL для проверки версии
    private string descriptionUrl; // Описание обновления
    private string updateUrl; // URL для загрузки обновления

    /// <summary>
    /// This is replaced by the installed version.txt before it is shown or compared.
    /// </summary>
    private string currentVersion = "0.0.1"; // Текущая версия игры
    private string localUpdatePath; // Путь для сохранения скачанного файла
    private string extractPath; // Путь для распаковки обновления
    public string currentGame = "The-Main-Game"; // Название игры
    public string rawUrl = "https://raw.githubusercontent.com/Velmeno/"; // Адрес файлов репозиториев игр
    public string releasesUrl = "https://github.com/Velmeno/"; // Адрес релизов игр
    void Start()
    {
        // Опрашивает вводные данные текущей игры
        CheckForGame();
    }

    /// <summary>
    /// Метод при нажатии кнопки, который загружает данные из git
    /// </summary>
    /// <param name="GameName"> Название игры </param>
    public async void SetMainGame(string GameName)
    {
        // CheckForGame is not awaited. It assigns the URLs before its first await, so the next
        // line already uses this game's splash URL.
        currentGame = GameName; // устанавливаем название игры
        CheckForGame(); // загружаем данные
        await LoadImageFromUrlAsync(); // подгружаем логотип
    }

    /// <summary>
    /// Опрашивает вводные данные
    /// </summary>
    async void CheckForGame()
    {
        // Устанавливаем параметры 
        versionUrl = rawUrl + currentGame + "/main/version.txt";
        descriptionUrl = rawUrl + currentGame + "/main/description.txt";
        updateUrl = releasesUrl + currentGame + "/releases/latest/download/" + currentGame + ".zip"; // URL для загрузки обновления
        splashImageUrl = rawUrl + currentGame + "/main/splash.png";

        //Ожидание подгрузки картинки
        await LoadImageFromUrlAsync();

        //Получение рабочей папки
        string directoryPath = new DirectoryInfo(Application.dataPath).Parent.Parent.ToString();

        // Устанавливаем параметры пути
        localUpdatePath = directoryPath + "/" + currentGame + ".zip";
        // This goes two levels up from the data folder. For a Windows build,
        // X/Launcher/Launcher_Data gives X, so each game lives in X/<game> with its zip beside it.
        extractPath = directoryPath + "/" + currentGame;

        string updateVersionPath = directoryPath + "/" + currentGame + "/version.txt";

        // The installed version comes from version.txt inside the game folder. If the file is
        // absent, the game counts as not installed and the update button acts as an install
        // button.
        if (File.Exists(updateVersionPath))
        {
            currentVersion = File.ReadAllText(updateVersionPath).Trim();
            version_txt.text = "Version: " + currentVersion;
            StartCoroutine(CheckForUpdate());
            playButton.interactable = true;
        }
        else
        {
            version_txt.text = "Игра не установлена или не удается определить её версию";
            UnityEngine.Debug.Log("Игра не установлена или не удается определить её версию");
            playButton.interactable = false;
            // Игру можно установить кнопкой обновления
            updateButton.interactable = true;
            updateButton.GetComponentInChildren<TextMeshProUGUI>().color = Color.white;
        }
    }

    /// <summary> Проверяет, доступна ли новая версия
    /// </summary>
    /// <returns></returns>
    IEnumerator CheckForUpdate()
    {

        using (WebClient client = new WebClient())
        {
            // Загружаем, не останавливая главный поток
            Task<string> versionTask = client.DownloadStringTaskAsync(versionUrl);
            // The downloads run one after another because a single WebClient cannot run two
            // operations at once.
            yield return new WaitUntil(() => versionTask.IsCompleted);
            Task<string> descriptionTask = client.DownloadStringTaskAsync(descriptionUrl);
            yield return new WaitUntil(() => descriptionTask.IsCompleted);
            // Result on a faulted task would throw, so failure is checked before either result is
            // read. Exception is an AggregateException wrapping the real error.
            if (versionTask.IsFaulted || descriptionTask.IsFaulted)
            {
                UnityEngine.Debug.LogWarning("Не удалось проверить обновление: " + (versionTask.Exception ?? descriptionTask.Exception).InnerException.Message);
                yield break;
            }
            string latestVersion = versionTask.Result.Trim();
            description_txt.text = descriptionTask.Result.Trim();
            // Any difference counts as an update, not only a newer version. The check is exact
            // string equality after Trim, so "1.2" and "1.2.0" differ.
            if (latestVersion != currentVersion)
            {
                version_txt.text = "Version: " + currentVersion + " Доступно новое обновление: " + latestVersion;
                updateButton.interactable = true;
                updateButton.GetComponentInChildren<TextMeshProUGUI>().color = Color.white;
                UnityEngine.Debug.Log("Доступно новое обновление: " + latestVersion);
                yield return new WaitForSeconds(1);
            }
            else
            {
                updateButton.interactable = false;
                updateButton.GetComponentInChildren<TextMeshProUGUI>().color = Color.black;
                UnityEngine.Debug.Log("У вас последняя версия игры.");
            }
        }
    }

    /// <summary>
    /// Обновление файлов до последней версии
    /// </summary>
    public void StartUpdate() => StartCoroutine(DownloadUpdate());

    IEnumerator DownloadUpdate()
    {
        progressBar.gameObject.SetActive(true);
        progressText.gameObject.SetActive(true);
        UnityEngine.Debug.Log("Загрузка обновления...");
        string zipPath = localUpdatePath, gamePath = extractPath; // Пути этой игры, даже если за время загрузки выбрана другая
        using (WebClient client = new WebClient())
        {
            client.DownloadProgressChanged += (sender, e) =>
            {
                progressBar.value = e.ProgressPercentage; // Обновляем прогресс-бар
                progressText.text = e.ProgressPercentage.ToString() + "%"; // Обновляем текст процента
            };
            client.DownloadFileCompleted += (sender, e) =>
            {
                // Загрузка не удалась: установленная игра остаётся как есть
                if (e.Error != null)
                {
                    UnityEngine.Debug.LogError("Ошибка загрузки обновления: " + e.Error.Message);
                    return;
                }
                UnityEngine.Debug.Log("Обновление загружено. Распаковка...");
                // These are the paths captured before the download, not the current fields.
                UnzipUpdate(zipPath, gamePath); // Распаковываем файлы
            };
            Task downloadTask = client.DownloadFileTaskAsync(new Uri(updateUrl), zipPath);
            // The using block waits here, so the client is not disposed while the download is
            // still running.
            yield return new WaitUntil(() => downloadTask.IsCompleted);
        }
    }

    /// <summary>
    /// Устанавлевает файлы
    /// </summary>
    /// <param name="zipPath"> Путь файла</param>
    /// <param name="extractPath"> Путь, по которому нужно создать папку с игрой</param>
    void UnzipUpdate(string zipPath, string extractPath)
    {
        // Удаляем старую папку перед распаковкой, если она существует
        if (Directory.Exists(extractPath))
        {
            // ExtractToDirectory throws if a target file already exists, so the old folder is
            // removed first. This also deletes any files placed there locally.
            Directory.Delete(extractPath, true);
        }
        // Распаковываем файлы в указанную папку
        ZipFile.ExtractToDirectory(zipPath, extractPath);


        UnityEngine.Debug.Log("Обновление установлено.");
        progressBar.gameObject.SetActive(false);
        progressText.gameObject.SetActive(false);
        // Reads the freshly extracted version.txt again to refresh the label and the buttons.
        CheckForGame();
    }

    /// <summary>
    /// Запускает и закрывает прошлый файл
    /// </summary>
    public void StartGame()
    {
        // Закрываем игру
        Application.Quit();
        // Application.Quit does not stop this method, because the player exits later. So the game
        // process is still started. The executable is expected at <game folder>/<game name>.
        Process.Start(extractPath + "/" + currentGame);
    }

    /// <summary>
    /// Получает указанное в url изображение
    /// </summary>
    private async Task LoadImageFromUrlAsync()
    {
        // GetTexture attaches a DownloadHandlerTexture, which is what the cast below relies on.
        using (UnityWebRequest request = UnityWebRequestTexture.GetTexture(splashImageUrl))
        {
            // Отправляем запрос
            var operation = request.SendWebRequest();

            // Ждем завершения загрузки
            while (!operation.isDone)
            {
                await Task.Yield(); // Ждем следующий кадр
            }

            // Проверяем на ошибки
            if (request.result != UnityWebRequest.Result.Success)
            {
                // On failure the previous splash sprite stays shown.
                UnityEngine.Debug.LogError("Ошибка загрузки изображения: " + request.error);
            }
            else
            {
                // Получаем текстуру
                Texture2D texture = ((DownloadHandlerTexture)request.downloadHandler).texture;

                // Создаем спрайт из текстуры и устанавливаем его в Image
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                // The sprite covers the whole texture with its pivot at the centre.
                splashImage.sprite = sprite;
            }
        }
    }
}
