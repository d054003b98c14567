/*
 * Drives the player body. Each frame it yaws by the gyroscope and pushes with a force that grows
 * while input is held. When input stops it damps to a halt, it clamps the body inside the square
 * arena, and it reloads the scene at zero lives. A collision costs a life unless CheckMe is off or
 * the last hit was under a second ago. The on-screen forward and back buttons set flags that
 * InputCheck reads together with the keys.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class movePlayer : MonoBehaviour
{
    public float m_maxm_speedVal;
    public float m_acc;
    Vector3 m_movement = new Vector3(0f, 0f, 0f);
    Rigidbody rb;
    bool m_frontButton;
    bool m_backButton;
    int m_lifes = 3;
    public Text lifesText;
    public static bool CheckMe { get; set; } = true;
    float m_speedVal;
    System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();
    float zOld;
    
    void OnCollisionEnter(Collision collision) {
        if(!CheckMe) {
            return;
        }

        // The stopwatch starts only on a hit, so the first collision always counts, and each hit
        // restarts one second of grace.
        if(watch.IsRunning && watch.ElapsedMilliseconds < 1000) {
            return;
        }
        watch.Reset();
        watch.Start();

        m_lifes--;
    }

    void Start() {
        // 700 is the force factor every press starts from; Update puts it back whenever input
        // stops.
        m_speedVal = 700;
        rb = GetComponent<Rigidbody>();
        Input.gyro.enabled = true;
    }
    
    void Update()
    {
        if(SystemInfo.supportsGyroscope) {
            // The gyro z rate is in radians per second; it is turned into degrees, negated and
            // scaled to yaw the player, and the body rotation is set to match so physics uses the
            // same heading.
            transform.Rotate(0f, -Input.gyro.rotationRateUnbiased.z * 180 / Mathf.PI / 6f, 0f);
            rb.rotation = transform.rotation;
        }
        if(InputCheck()) {
            // The factor grows by m_acc per second until it passes m_maxm_speedVal; the last step
            // can go over it.
            if(m_speedVal < m_maxm_speedVal) {
                m_speedVal += m_acc * Time.deltaTime;
            }
            // When forward/back input differs from its value the last time input was held, for
            // example W then S, velocity is halved once and zOld keeps the new value.
            if(zOld != m_movement.z) {
                zOld = m_movement.z;
                rb.velocity = rb.velocity * 0.5f;
            }
            // A relative force acts along the player's own axes, so forward follows the gyro
            // heading.
            rb.AddRelativeForce(m_movement * m_speedVal * Time.deltaTime);
        }
        else {
            // Without input, horizontal speed decays 9% per frame until x and z are both within
            // ±1, and then the whole velocity, vertical part included, is zeroed.
            m_speedVal = 700f;
            if(rb.velocity.x > 1 || rb.velocity.x < -1 || rb.velocity.z > 1 || rb.velocity.z < -1) {
                rb.velocity = rb.velocity * 0.91f;
            }
            else {
                rb.velocity = new Vector3(0f, 0f, 0f);
            }
        }

        // The half-size is 256, the same ±256 at which trackingSystem places the walls; each axis
        // is clamped on its own.
        int arena = trackingSystem.c_pictureSize / 2;
        if(rb.position.x > arena) {
            rb.position = new Vector3(arena, rb.position.y, rb.position.z);
        }
        if(rb.position.x < -arena) {
            rb.position = new Vector3(-arena, rb.position.y, rb.position.z);
        }
        if(rb.position.z > arena) {
            rb.position = new Vector3(rb.position.x, rb.position.y, arena);
        }
        if(rb.position.z < -arena) {
            rb.position = new Vector3(rb.position.x, rb.position.y, -arena);
        }
        // The reloaded scene's trackingSystem.Start increments the session again, so a restart
        // reuses this session number.
        if(m_lifes == 0) {
            user.currentSession--;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }
        lifesText.text = m_lifes.ToString();
    }
    
    /// <summary>
    /// Front/back goes to local z and left/right to local x. Opposite keys cancel, and input counts
    /// only if the net result is not zero, so W plus S returns false.
    /// </summary>
    bool InputCheck() {
        bool toReturn = false;
        float xVal = 0;
        float zVal = 0;

        if(Input.GetButton("frontButtKeyW") || m_frontButton) {
            xVal++;
            toReturn = true;
        }
        if(Input.GetButton("backButtKeyS") || m_backButton) {
            xVal--;
            toReturn = true;
        }
        if(Input.GetButton("leftButtKeyA")) {
            zVal--;
            toReturn = true;
        }
        if(Input.GetButton("rightButtKeyD")) {
            zVal++;
            toReturn = true;
        }
        if(xVal == 0 && zVal == 0) {
            toReturn = false;
        }
        m_movement.z = xVal;
        m_movement.x = zVal;
        return toReturn;
    }

    public void SetFrontButton() {
        m_frontButton = true;
    }
    public void ResetFrontButton() {
        m_frontButton = false;
    }
    public void SetBackButton() {
        m_backButton = true;
    }
    public void ResetBackButton() {
        m_backButton = false;
    }
}
