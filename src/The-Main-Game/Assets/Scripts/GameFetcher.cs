using System.Collections;
using System.IO;
using System;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;
using UnityEngine.UI;
using System.Threading.Tasks;
using System.Diagnostics;
/// <summary>
/// The version text has the form "version game1 game2": the first word is the version and the rest
/// are game names. The remote copy is preferred, the local file is the fallback, and one button is
/// created per game.
/// </summary>
public class GameFetcher : MonoBehaviour
{
    public GameObject buttonPrefab;
    public Transform viewParent;

    public string gamesList = "game1 game2 game3";

    public string versionUrl = "https://raw.githubusercontent.com/Velmeno/Velmeno-Game-launcher/main/version.txt"; // Ссылка на файл версии
    /// <summary>
    /// This is set in Start because Unity APIs such as Application.dataPath cannot be called from
    /// field initializers.
    /// </summary>
    private string localVersionPath; // Путь к локальному файлу версии

    public string currVersion = "";

    void Start()
    {
        // Устанавливаем путь к локальному файлу версии в папке данных
        localVersionPath = Application.dataPath + "/version.txt";

        // Проверка данных
        StartCoroutine(CheckForVersion());
    }

    /// <summary>
    /// Buttons are created only when some version text is available, either remote or local. With
    /// neither, nothing is created.
    /// </summary>
    IEnumerator CheckForVersion()
    {
        var remoteVersionTask = GetRemoteVersionAsync();
        // The task is polled once per frame so the coroutine never blocks the main thread.
        while (!remoteVersionTask.IsCompleted)
        {
            yield return null;
        }

        // The task has already completed here, so reading Result does not block.
        string remoteVersion = remoteVersionTask.Result;
        if (!string.IsNullOrEmpty(remoteVersion))
        {
            UnityEngine.Debug.Log("Удаленная версия: " + remoteVersion);
            CompareAndUpdateVersion(remoteVersion);
            CreateButtons();
        }
        else if (File.Exists(localVersionPath))
        {
            // Если не удалось загрузить удаленные данные, используем локальные
            currVersion = GetLocalVersion();
            UnityEngine.Debug.Log("Используется локальная версия: " + currVersion);
            CreateButtons();
        }
        else
        {
            UnityEngine.Debug.LogError("Не удалось подключиться к интернету, и локальный файл версии отсутствует. Подключитесь к интернету для обновления.");
        }
    }

    /// <summary>
    /// Асинхронный метод для получения данных с сервера
    /// </summary>
    /// <returns> Возвращает данные с github</returns>
    async Task<string> GetRemoteVersionAsync()
    {
        using (UnityWebRequest request = UnityWebRequest.Get(versionUrl))
        {
            var operation = request.SendWebRequest();
            while (!operation.isDone)
            {
                // This resumes on a later frame through Unity's synchronization context, so the
                // request is polled without blocking.
                await Task.Yield();
            }

            if (request.result == UnityWebRequest.Result.Success)
            {
                return request.downloadHandler.text; // Возвращаем полученные данные
            }
            else
            {
                UnityEngine.Debug.LogWarning("Не удалось получить удаленную версию: " + request.error);
                // null marks failure, and CheckForVersion treats null or empty as "use the local
                // file".
                return null;
            }
        }
    }

    /// <summary>
    /// Получения локальных данных
    /// </summary>
    /// <returns>Возвращает считанные данные из локального файла </returns>
    string GetLocalVersion()
    {
        if (File.Exists(localVersionPath))
            return File.ReadAllText(localVersionPath);

        // This is reached only if the file is missing. Both callers check File.Exists first.
        return null;
    }

    /// <summary>
    /// Обновление данных 
    /// </summary>
    /// <param name="remoteVersion"> Сравниваем если удаленные данные новее, обновляем локальный файл</param>
    void CompareAndUpdateVersion(string remoteVersion)
    {
        if (File.Exists(localVersionPath))
        {
            string localVersion = GetLocalVersion();

            // Сравнение версий по числам: 1.10 новее 1.9
            Version.TryParse(remoteVersion.Split(' ')[0].Trim(), out Version remote);
            Version.TryParse(localVersion.Split(' ')[0].Trim(), out Version local);
            // Only the first word of each line is compared, as a System.Version, component by
            // component. So "1.10 a b" beats "1.9 a", while the whole-string compare logged below
            // gives a negative result for the same pair.
            if (remote > local)
            {
                UnityEngine.Debug.Log("Обновление версии: " + remoteVersion);
                UpdateLocalVersion(remoteVersion);
                // currVersion keeps the whole line, game names included, because CreateButtons
                // reads the games from it.
                currVersion = remoteVersion;
            }
            else
            {
                UnityEngine.Debug.Log("У вас уже последняя версия игры: " + localVersion);
                currVersion = localVersion;
            }
            UnityEngine.Debug.Log(string.Compare(remoteVersion, localVersion));
        }
        else
        {
            UnityEngine.Debug.Log("Локальный файл версии не найден. Сохранение новой версии...");
            // On the first run the remote text is saved as-is, with no comparison.
            UpdateLocalVersion(remoteVersion);
            currVersion = remoteVersion;
        }
    }

    /// <summary>
    /// Обновление файла 
    /// </summary>
    /// <param name="version"> Если данные новее локальных, то создаёт перезаписывает новый файл </param>
    void UpdateLocalVersion(string version)
    {
        File.WriteAllText(localVersionPath, version);
        UnityEngine.Debug.Log("Файл версии обновлен до: " + version);
    }
    /// <summary>
    /// Создаёт все необходимые кнопки для игр
    /// </summary>
    void CreateButtons()
    {
        // For example, "1.2 a b" becomes "a b", which gives two buttons, a and b.
        gamesList = ExtractGames(currVersion.Trim());
        UnityEngine.Debug.Log(currVersion);
        string[] gameDetails = gamesList.Split(' ');

        // Проходим по разделенным данным
        foreach (string game in gameDetails)
        {
            // Создаем экземпляр префаба кнопки
            GameObject newButton = Instantiate(buttonPrefab, viewParent);

            // Each foreach iteration has its own game variable, so each click handler captures the
            // name of its own button. GameUpdater is looked up on this object when the button is
            // clicked.
            newButton.GetComponentInChildren<TextMeshProUGUI>().text = game;

            // Назначаем обработчик нажатия для кнопки
            newButton.GetComponent<Button>().onClick.AddListener(() => GetComponent<GameUpdater>().SetMainGame(game));
        }
    }

    /// <summary>
    /// Правильные данные
    /// </summary>
    /// <param name="input"> Вводная данные - первое слово - вресия, остальнные - игры</param>
    /// <returns> Возврашает только игры</returns>
    public static string ExtractGames(string input)
    {
        // Делим строку на две части с помощью Split, разделяем на версию и остальной текст
        string[] result = input.Split(new char[] { ' ' }, 2);

        // A count of 2 keeps everything after the first space intact: "1.2 a b c" splits into
        // "1.2" and "a b c". With no space there is only one part, so the result is empty.
        if (result.Length > 1)
        {
            return result[1];
        }
        else
        {
            return string.Empty;
        }
    }
}
