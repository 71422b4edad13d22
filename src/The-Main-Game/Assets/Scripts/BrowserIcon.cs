using UnityEngine;

/// <summary>
/// OpenURL takes no arguments, so a UI button's onClick can call it directly.
/// </summary>
public class BrowserIcon : MonoBehaviour
{
    // Ссылка, которую будет открывать объект
    public string url = "https://www.example.com";

    // Метод для открытия браузера с ссылкой
    public void OpenURL()
    {
        // Открытие ссылки в браузере
        Application.OpenURL(url);
        Debug.Log("Открывается браузер с ссылкой: " + url);
    }
}
