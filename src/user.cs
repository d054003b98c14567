/*
 * Runs a Unity login screen backed by Firebase. Start checks network reachability and then
 * initializes Firebase, which picks a random dataset folder, loads that folder's image bytes and
 * the download URL of its JSON file into static fields, and signs out. OnButtonClick creates an
 * account with the entered email and password, then signs in, then reads the stored session count
 * from the realtime database. These task continuations may run off the main thread, so they only
 * set m_sceneIndex and m_screenChange, and Update performs the scene load: scene 0 on failure,
 * scene 1 once the session count is read.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Firebase;
using Firebase.Auth;
using Firebase.Unity.Editor;
using Firebase.Extensions;
using Firebase.Database;
using Firebase.Storage;

public class user : MonoBehaviour
{
    /// <summary>
    /// Static, like the database reference, picture bytes, JSON URL, session count and folder name
    /// below, so these values outlive this component and can be read without a reference to it.
    /// </summary>
    public static FirebaseAuth auth;
    protected Firebase.Auth.FirebaseAuth otherAuth;
    /// <summary>
    /// The secondary app is created only when all three options are non-empty.
    /// </summary>
    Firebase.AppOptions otherAuthOptions = new Firebase.AppOptions { ApiKey = "YOUR_API_KEY", AppId = "YOUR_APP_ID", ProjectId = "example-project" };
    /// <summary>
    /// Holds the last user seen for each Firebase app, keyed by app name, so AuthStateChanged can
    /// tell a new sign-in from a sign-out.
    /// </summary>
    protected Dictionary<string, FirebaseUser> userByAuth = new Dictionary<string, FirebaseUser>();

    protected Firebase.Storage.StorageReference m_storageReference;
    protected Firebase.Storage.StorageReference m_jsonReference;
    public static DatabaseReference m_dbReference { get; private set; }

    private bool noInternet;
    public static byte[] fileContents { get; private set; }
    private int m_sceneIndex;
    private bool m_signUpFailed;
    private bool m_screenChange;
    /// <summary>
    /// Public, so Unity serializes them and the two input fields are set in the inspector.
    /// </summary>
    public InputField mail, pw;
    private string m_mail;
    private string m_userName;
    private string m_password;
    public static Uri jsonURL;
    public static long currentSession;
    public static string pic;

    void Start()
    {
        // Resets the static count every time this screen starts, before any sign-in has read it.
        user.currentSession = 0;

        // Without reachability Firebase is never set up, and noInternet makes OnButtonClick do
        // nothing.
        if (Application.internetReachability != NetworkReachability.NotReachable)
        {
            // The dependency check result is not inspected; initialization runs on the main thread
            // either way.
            FirebaseApp.CheckAndFixDependenciesAsync().ContinueWithOnMainThread(task =>
            {
                InitializeFirebase();
            });
        }
        else
        {
            noInternet = true;
            Debug.Log("No Internet");
        }
    }
    void Update()
    {
        // Scene loads happen here on the main thread because the Firebase callbacks that request
        // them may not run there. The flag is cleared so each request loads only once.
        if (m_screenChange)
        {
            SceneManager.LoadScene(m_sceneIndex);
            m_screenChange = false;
        }
    }
    protected void InitializeFirebase()
    {
        Debug.Log("Setting up Firebase Auth");
        auth = FirebaseAuth.DefaultInstance;
        // The same handler serves both auth objects and is removed in OnDestroy.
        auth.StateChanged += AuthStateChanged;
        if (otherAuthOptions != null &&
            !(String.IsNullOrEmpty(otherAuthOptions.ApiKey) ||
              String.IsNullOrEmpty(otherAuthOptions.AppId) ||
              String.IsNullOrEmpty(otherAuthOptions.ProjectId)))
        {
            try
            {
                otherAuth = Firebase.Auth.FirebaseAuth.GetAuth(Firebase.FirebaseApp.Create(
                  otherAuthOptions, "Secondary"));
                otherAuth.StateChanged += AuthStateChanged;
            }
            catch (Exception)
            {
                Debug.Log("ERROR: Failed to initialize secondary authentication object.");
            }
        }
        AuthStateChanged(this, null);

        FirebaseApp.DefaultInstance.SetEditorDatabaseUrl("https://example-project.firebaseio.example/");
        m_dbReference = FirebaseDatabase.DefaultInstance.RootReference;

        // Next has an exclusive upper bound, so number is 0 to 68. Padding gives four digits, e.g.
        // 7 becomes "0007" and 42 becomes "0042".
        long upper = 69;
        long number = new System.Random().Next(0, (int)upper);
        if (number < 10) pic = "000" + number;
        else pic = "00" + number;

        FirebaseStorage storage = FirebaseStorage.DefaultInstance;
        m_storageReference = storage.GetReferenceFromUrl("gs://example-project.appspot.example/dataset/" + pic + "/image.png");
        // The download is capped at 256 KiB (262144 bytes). On failure the screen reloads scene 0.
        m_storageReference.GetBytesAsync(1024 * 256).ContinueWith(task => {
            if (task.IsFaulted || task.IsCanceled)
            {
                Debug.Log(task.Exception?.ToString());
                m_sceneIndex = 0;
                m_screenChange = true;
            }
            else
            {
                fileContents = task.Result;
                Debug.Log("Finished downloading picture!");
            }
        });

        m_jsonReference = storage.GetReferenceFromUrl("gs://example-project.appspot.example/dataset/" + pic + "/ckpts.json");
        // Only the download URL is fetched here; jsonURL stays null if this fails.
        m_jsonReference.GetDownloadUrlAsync().ContinueWith(task =>
        {
            if (!task.IsFaulted && !task.IsCanceled)
            {
                Debug.Log("json URL: " + task.Result);
                jsonURL = task.Result;
            }
            else
            {
                Debug.Log("json File download error");
            }
            Debug.Log(jsonURL);
        });

        // Leaves no user signed in at startup, so auth.CurrentUser is set only by the sign-in in
        // OnButtonClick.
        auth.SignOut();
    }
    void OnDestroy()
    {
        // The handler leaves the static auth objects with this component.
        if (auth != null) auth.StateChanged -= AuthStateChanged;
        if (otherAuth != null) otherAuth.StateChanged -= AuthStateChanged;
    }
    void AuthStateChanged(object sender, System.EventArgs eventArgs)
    {
        FirebaseAuth senderAuth = sender as FirebaseAuth;
        FirebaseUser user = null;
        // A sender that is not a FirebaseAuth finds no cached user and fails the check below.
        if (senderAuth != null) userByAuth.TryGetValue(senderAuth.App.Name, out user);
        // Only the default auth object updates the cache and the stored user name; events from the
        // secondary one stop here.
        if (senderAuth == auth && senderAuth.CurrentUser != user)
        {
            // Given the check above, this is true exactly when a user is now present; a change to
            // null with a cached user is a sign-out.
            bool signedIn = user != senderAuth.CurrentUser && senderAuth.CurrentUser != null;
            if (!signedIn && user != null)
            {
                Debug.Log("Signed out " + user.UserId);
            }
            user = senderAuth.CurrentUser;
            userByAuth[senderAuth.App.Name] = user;
            if (signedIn)
            {
                m_userName = user.Email;

                Debug.Log("Signed in " + user.UserId + " with name " + m_userName);
            }
        }
    }
    public void OnButtonClick()
    {
        // Success leads to scene 1 unless a failure path below sets it to 0.
        m_sceneIndex = 1;
        m_signUpFailed = false;
        if (!noInternet)
        {
            // Both fields must be non-empty; otherwise the screen reloads scene 0 and neither
            // Firebase call is made.
            if (mail.text != "" && pw.text != "")
            {
                m_mail = mail.text;
                m_password = pw.text;
            }
            else
            {
                Debug.Log("Nothing entered\n");
                m_signUpFailed = true;
                m_sceneIndex = 0;
                m_screenChange = true;
            }
            // A completed task gives the sign-in chain something to continue from.
            Task signUp = Task.CompletedTask;
            if (!m_signUpFailed)
            {
                signUp = auth.CreateUserWithEmailAndPasswordAsync(m_mail, m_password).ContinueWith(
                    task => {
                        if (task.IsCanceled)
                        {
                            Debug.LogError("CreateUserWithEmailAndPasswordAsync was canceled.");
                            return;
                        }
                        if (task.IsFaulted)
                        {
                            foreach (System.Exception exception in task.Exception.Flatten().InnerExceptions)
                            {
                                Firebase.FirebaseException firebaseEx = exception as Firebase.FirebaseException;
                                if (firebaseEx != null)
                                {
                                    string errorMessage = string.Format("AuthError.{0}: ",
                                      ((Firebase.Auth.AuthError)firebaseEx.ErrorCode).ToString());

                                    // EmailAlreadyInUse is not treated as a failure, so an
                                    // existing account goes on to sign in with the entered
                                    // password.
                                    if (((Firebase.Auth.AuthError)firebaseEx.ErrorCode).ToString() != "EmailAlreadyInUse")
                                    {
                                        Debug.Log("Sign up failed. Maybe try better password");
                                        m_sceneIndex = 0;
                                        m_signUpFailed = true;
                                        m_screenChange = true;
                                    }
                                }
                            }
                            return;
                        }

                        // Firebase user has been created.
                        Firebase.Auth.FirebaseUser newUser = task.Result;
                        Debug.LogFormat("Firebase user created successfully: {0} ({1})",
                          newUser.DisplayName, newUser.UserId);
                    });
            }

            //SignIn, once sign-up has finished, so that a new account exists by then
            if (!m_signUpFailed)
            {
                // The sign-in starts after the sign-up task ends, whether it succeeded or faulted.
                // Unwrap turns the nested task into one that completes with the signed-in user.
                signUp.ContinueWith(signedUp => auth.SignInWithEmailAndPasswordAsync(m_mail, m_password)).Unwrap().ContinueWith(
                    task => {
                        if (task.IsCanceled)
                        {
                            Debug.LogError("SignInWithEmailAndPasswordAsync was canceled.");
                            return;
                        }
                        if (task.IsFaulted)
                        {
                            // A wrong password or unknown account sends the user back to scene 0.
                            m_sceneIndex = 0;
                            Debug.LogError("SignInWithEmailAndPasswordAsync encountered an error: " + task.Exception);
                            m_screenChange = true;
                            return;
                        }
                        Firebase.Auth.FirebaseUser newUser = task.Result;
                        Debug.LogFormat("Existing user signed in successfully: {0} ({1})", newUser.DisplayName, newUser.UserId);
                        Debug.Log("currently signed in User: " + auth.CurrentUser.Email);

                        // Reads users/{UserId}/sessions/sessions_passed for the user who just
                        // signed in.
                        m_dbReference.Child("users").Child(auth.CurrentUser.UserId).Child("sessions").Child("sessions_passed").GetValueAsync().ContinueWith(taskInner =>
                        {
                            if (taskInner.IsFaulted)
                            {
                                Debug.Log("Error");
                                m_sceneIndex = 0;
                                m_screenChange = true;
                            }
                            else if (taskInner.IsCompleted)
                            {
                                // The count is read as a long, a missing count as 0. The next
                                // scene opens only after this read completes.
                                currentSession = (long)(taskInner.Result.Value ?? 0L);
                                Debug.Log("log in, old session: " + currentSession);

                                // Set again because a failed sign-up continuation may have changed
                                // it to 0 meanwhile.
                                m_sceneIndex = 1;
                                m_screenChange = true;
                            }
                        });
                    });
            }
        }
    }
}
