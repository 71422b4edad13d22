// Пример: делает за Unity то, что делает сцена лаунчера. Собирает её объекты, направляет адреса
// на заглушку GitHub и запускает цикл плеера; каждая строка ввода - клик по кнопке с этой надписью.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Builds in code the launcher scene that Unity would load, with GameFetcher and GameUpdater on one
/// GameObject and separate GameObjects for the images, texts, slider and buttons wired into their
/// fields. Clicks are posted to the scene's own PlayerLoop and then played out frame by frame.
/// Screen turns the visible state into text. Main runs the first frames, prints the screen, and
/// then handles one click per input line.
/// </summary>
public class Scene
{
    /// <summary>
    /// This must stay a field initializer. It runs before the constructor body and makes this loop
    /// PlayerLoop.current, which is the loop every AddComponent below registers its behaviours with
    /// for Start.
    /// </summary>
    public readonly PlayerLoop loop = new PlayerLoop();
    public readonly GameFetcher fetcher;
    public readonly GameUpdater updater;
    public readonly Button site;

    // Объекты сцены и их поля, как их задаёт Inspector; address - адрес заглушки GitHub
    public Scene(string address)
    {
        var launcher = new GameObject();
        fetcher = launcher.AddComponent<GameFetcher>();
        updater = launcher.AddComponent<GameUpdater>();
        // The prefab has an empty label and no listener. A copy made with Object.Instantiate gets
        // its own empty onClick, so listeners added to one copy never fire for another.
        fetcher.buttonPrefab = NewButton("", null).gameObject;
        fetcher.viewParent = new GameObject().transform;
        // The address is joined without a separator, so it has to end with "/".
        fetcher.versionUrl = address + "Velmeno-Game-launcher/main/version.txt";
        updater.rawUrl = updater.releasesUrl = address;
        updater.splashImage = new GameObject().AddComponent<Image>();
        updater.version_txt = new GameObject().AddComponent<TextMeshProUGUI>();
        updater.description_txt = new GameObject().AddComponent<TextMeshProUGUI>();
        updater.updateButton = NewButton("Update", updater.StartUpdate);
        updater.playButton = NewButton("Play", updater.StartGame);
        updater.progressBar = new GameObject().AddComponent<Slider>();
        updater.progressText = new GameObject().AddComponent<TextMeshProUGUI>();
        // These stay hidden until a download shows them. Screen marks a hidden bar as "(скрыта)".
        updater.progressBar.gameObject.SetActive(false);
        updater.progressText.gameObject.SetActive(false);
        site = NewButton("Site", new GameObject().AddComponent<BrowserIcon>().OpenURL);
    }

    static Button NewButton(string label, UnityAction click)
    {
        var button = new GameObject().AddComponent<Button>();
        var text = new GameObject().AddComponent<TextMeshProUGUI>();
        // The label sits on a child object, which is where Label looks for it.
        text.transform.parent = button.transform;
        text.text = label;
        // The prefab passes null and is left with no listener.
        if (click != null)
            button.onClick.AddListener(click);
        return button;
    }

    /// <summary>
    /// The button's own GameObject has no TextMeshProUGUI, so the search falls through to the child
    /// that NewButton attached.
    /// </summary>
    public static string Label(Button button) => button.GetComponentInChildren<TextMeshProUGUI>().text;

    public IEnumerable<Button> Games() => fetcher.viewParent.Cast<Transform>().Select(child => child.GetComponent<Button>());

    // Клик по кнопке с этой надписью, затем кадры, пока что-то ждёт; false после Application.Quit
    public bool Click(string label)
    {
        // Game buttons come first, and Take(1) clicks only the first match, so a game named "Play"
        // would be clicked instead of the Play button. An unknown label posts nothing but still
        // runs any pending frames.
        foreach (var button in Games().Append(updater.updateButton).Append(updater.playButton).Append(site).Where(b => Label(b) == label).Take(1))
            loop.Post(_ => button.Click(), null);
        return loop.Run();
    }

    // Что показывает экран
    public string Screen()
    {
        var sprite = updater.splashImage.sprite;
        return "Игры: " + string.Join(", ", Games().Select(Label))
            + "\n" + updater.version_txt.text
            + "\nОписание: " + updater.description_txt.text
            + "\nЗаставка: " + (sprite == null ? "нет" : sprite.rect.width + "x" + sprite.rect.height)
            + "\nUpdate: " + (updater.updateButton.interactable ? "да" : "нет") + ", Play: " + (updater.playButton.interactable ? "да" : "нет")
            + "\nЗагрузка: " + updater.progressBar.value + "%" + (updater.progressBar.gameObject.activeSelf ? "" : " (скрыта)");
    }

    static void Main(string[] args)
    {
        // The setter creates the folder, resolved against the working directory.
        Application.dataPath = Path.GetFullPath("Launcher/Launcher_Data");
        var scene = new Scene(args[0]);
        // This first Run lets every Start execute and the game list load before the first screen
        // is printed.
        bool running = scene.loop.Run();
        Console.WriteLine(scene.Screen());
        // The loop ends at end of input, or once a click has made the launcher quit.
        for (string line; running && (line = Console.ReadLine()) != null; )
        {
            running = scene.Click(line);
            Console.WriteLine(scene.Screen());
        }
    }
}
