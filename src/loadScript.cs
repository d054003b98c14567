/*
 * Pause and scene controller called from UI buttons. A scene change is deferred:
 * SetButtonScreenChange only raises a flag, and the next Update loads m_sceneIndex. Pausing shows
 * the panel and sets timeScale to 0. Resuming sets it back to 1, turns movePlayer's checks on
 * again and hides the panel, and Start resumes so each scene begins unpaused. Difficulty is
 * static, so it outlives scene loads until trackingSystem reads it.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class loadScript : MonoBehaviour
{
    public int m_sceneIndex;
    private bool m_screenChange;
    private bool m_paused;
    public static int Difficulty { get; private set; } = 1;
    public GameObject panel;

    void Start()
    {
        ResumeGame();    
    }
    // Update is called once per frame
    void Update()
    {
        if(m_screenChange) {
            SceneManager.LoadScene(m_sceneIndex);
            m_screenChange = false;
        }
    }

    public void SetButtonScreenChange() {
        m_screenChange = true;
    }
    public void PauseGame() {
        m_paused = true;
        OpenPanel();
        Time.timeScale = 0;
    }
    public void ResumeGame() {
        m_paused = false;
        Time.timeScale = 1;
        movePlayer.CheckMe = true;
        ClosePanel();
    }
    public void OpenPanel() {
        if(panel != null) {
            panel.SetActive(true);
        }
    }
    public void ClosePanel() {
        if(panel != null) {
            panel.SetActive(false);
        }
    }
    public void QuitGame() {
        // This undoes the session increment made by trackingSystem.Start before leaving.
        user.currentSession--;
        SetButtonScreenChange();
    }

    public void SetDifficulty(int difficulty) {
        Difficulty = difficulty;
    }
}
