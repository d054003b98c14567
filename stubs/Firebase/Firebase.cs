// Stand-in for the Firebase Unity SDK and its servers, which can't be had here: a small local
// replacement of the app, Realtime Database and Storage, and a plain stand-in for Auth (a sign-in
// service, not rebuilt). Its data lives in the folder that FIREBASE_DIR names (by default the
// FirebaseData folder shipped beside the program): storage/PATH for gs://BUCKET/PATH,
// database.json for the database tree and accounts.json for the accounts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Firebase
{
    public class FirebaseApp
    {
        public static FirebaseApp DefaultInstance { get; } = new FirebaseApp { Name = "[DEFAULT]" };

        public string Name { get; private set; }
        internal string DatabaseUrl { get; set; }

        /// <summary>
        /// The options are ignored here, whereas the SDK configures the new app from them.
        /// </summary>
        public static FirebaseApp Create(AppOptions options, string name) => new FirebaseApp { Name = name };

        /// <summary>
        /// This completes at once with no result, while the SDK's version checks dependencies and
        /// returns a DependencyStatus.
        /// </summary>
        public static Task CheckAndFixDependenciesAsync() => Task.CompletedTask;

        internal static string DataFile(string name) => Path.Combine(
            Environment.GetEnvironmentVariable("FIREBASE_DIR") ?? Path.Combine(AppContext.BaseDirectory, "FirebaseData"), name);
    }

    public class AppOptions
    {
        public string ApiKey { get; set; }
        public string AppId { get; set; }
        public string ProjectId { get; set; }
    }

    public class FirebaseException : Exception
    {
        public FirebaseException(int errorCode, string message) : base(message) { ErrorCode = errorCode; }

        public int ErrorCode { get; }
    }
}

namespace Firebase.Unity.Editor
{
    public static class FirebaseEditorExtensions
    {
        /// <summary>
        /// The URL is kept; the data stays in the local folder.
        /// </summary>
        public static void SetEditorDatabaseUrl(this FirebaseApp app, string url) { app.DatabaseUrl = url; }
    }
}

namespace Firebase.Extensions
{
    /// <summary>
    /// The continuation runs on the engine's main thread, between frames.
    /// </summary>
    public static class TaskExtension
    {
        /// <summary>
        /// This schedules on the context current at the call, so the continuation runs between
        /// frames only when called inside Engine.Frame. The SDK's version reaches Unity's main
        /// thread from any thread.
        /// </summary>
        public static Task ContinueWithOnMainThread(this Task task, Action<Task> continuation) =>
            task.ContinueWith(continuation, TaskScheduler.FromCurrentSynchronizationContext());

        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation) =>
            task.ContinueWith(continuation, TaskScheduler.FromCurrentSynchronizationContext());
    }
}

namespace Firebase.Auth
{
    public enum AuthError { None, EmailAlreadyInUse, UserNotFound, WrongPassword }

    public class FirebaseUser
    {
        internal FirebaseUser(string email, string userId) { Email = email; UserId = userId; }

        public string Email { get; }
        public string UserId { get; }
        /// <summary>
        /// This is always empty in this stub, while the SDK returns the user's display name.
        /// </summary>
        public string DisplayName => "";
    }

    /// <summary>
    /// Each call does its work before it returns a finished task.
    /// </summary>
    public class FirebaseAuth
    {
        static readonly Dictionary<string, FirebaseAuth> byApp = new Dictionary<string, FirebaseAuth>();

        public static FirebaseAuth DefaultInstance => GetAuth(FirebaseApp.DefaultInstance);

        public static FirebaseAuth GetAuth(FirebaseApp app) {
            lock(byApp) {
                if(!byApp.TryGetValue(app.Name, out FirebaseAuth auth)) {
                    byApp[app.Name] = auth = new FirebaseAuth { App = app };
                }
                return auth;
            }
        }

        public FirebaseApp App { get; private set; }
        public FirebaseUser CurrentUser { get; private set; }
        public event EventHandler StateChanged;

        public void SignOut() { SetUser(null); }

        void SetUser(FirebaseUser user) {
            CurrentUser = user;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Address to password and uid.
        /// </summary>
        static Dictionary<string, string[]> Accounts() {
            string file = FirebaseApp.DataFile("accounts.json");
            return File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file))
                : new Dictionary<string, string[]>();
        }

        static Task<FirebaseUser> Fail(AuthError error) =>
            Task.FromException<FirebaseUser>(new FirebaseException((int)error, error.ToString()));

        /// <summary>
        /// Unlike the SDK, this neither signs the new user in nor leaves CurrentUser changed. It
        /// also does no check of password strength or address format.
        /// </summary>
        public Task<FirebaseUser> CreateUserWithEmailAndPasswordAsync(string email, string password) {
            lock(byApp) {
                Dictionary<string, string[]> accounts = Accounts();
                if(accounts.ContainsKey(email)) {
                    return Fail(AuthError.EmailAlreadyInUse);
                }
                accounts[email] = new[] { password, Guid.NewGuid().ToString("N") };
                File.WriteAllText(FirebaseApp.DataFile("accounts.json"), JsonSerializer.Serialize(accounts));
                return Task.FromResult(new FirebaseUser(email, accounts[email][1]));
            }
        }

        public Task<FirebaseUser> SignInWithEmailAndPasswordAsync(string email, string password) {
            string[] account;
            lock(byApp) {
                if(!Accounts().TryGetValue(email, out account)) {
                    return Fail(AuthError.UserNotFound);
                }
                if(account[0] != password) {
                    return Fail(AuthError.WrongPassword);
                }
            }
            SetUser(new FirebaseUser(email, account[1]));
            return Task.FromResult(CurrentUser);
        }
    }
}

namespace Firebase.Database
{
    public class FirebaseDatabase
    {
        public static FirebaseDatabase DefaultInstance { get; } = new FirebaseDatabase();

        public DatabaseReference RootReference => new DatabaseReference(new string[0]);
    }

    /// <summary>
    /// A path in the tree of database.json, which is written after each set.
    /// </summary>
    public class DatabaseReference
    {
        static readonly object gate = new object();
        readonly string[] path;

        internal DatabaseReference(string[] path) { this.path = path; }

        public DatabaseReference Child(string pathString) => new DatabaseReference(path.Append(pathString).ToArray());

        static JsonObject Tree() {
            string file = FirebaseApp.DataFile("database.json");
            return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsObject() : new JsonObject();
        }

        public Task SetValueAsync(object value) {
            lock(gate) {
                JsonObject tree = Tree(), node = tree;
                foreach(string key in path.SkipLast(1)) {
                    node = (node[key] ??= new JsonObject()).AsObject();
                }
                node[path.Last()] = JsonSerializer.SerializeToNode(value);
                File.WriteAllText(FirebaseApp.DataFile("database.json"), tree.ToJsonString());
            }
            return Task.CompletedTask;
        }

        public Task<DataSnapshot> GetValueAsync() {
            lock(gate) {
                JsonNode node = Tree();
                foreach(string key in path) {
                    node = (node as JsonObject)?[key];
                }
                return Task.FromResult(new DataSnapshot(ToValue(node)));
            }
        }

        /// <summary>
        /// Whole numbers come back as long, a missing node as null.
        /// </summary>
        static object ToValue(JsonNode node) => node switch {
            JsonObject o => o.ToDictionary(p => p.Key, p => ToValue(p.Value)),
            JsonValue v when v.TryGetValue(out long l) => l,
            JsonValue v when v.TryGetValue(out double d) => d,
            JsonValue v when v.TryGetValue(out bool b) => b,
            JsonValue v => v.GetValue<string>(),
            _ => null
        };
    }

    public class DataSnapshot
    {
        internal DataSnapshot(object value) { Value = value; }

        public object Value { get; }
    }
}

namespace Firebase.Storage
{
    public class FirebaseStorage
    {
        public static FirebaseStorage DefaultInstance { get; } = new FirebaseStorage();

        public StorageReference GetReferenceFromUrl(string fullUrl) => new StorageReference(new Uri(fullUrl).AbsolutePath);
    }

    /// <summary>
    /// gs://BUCKET/PATH is the file storage/PATH.
    /// </summary>
    public class StorageReference
    {
        readonly FileInfo file;

        internal StorageReference(string path) { file = new FileInfo(FirebaseApp.DataFile("storage" + path)); }

        public Task<byte[]> GetBytesAsync(long maxDownloadSizeBytes) =>
            !file.Exists ? Missing<byte[]>()
            : file.Length > maxDownloadSizeBytes ? Task.FromException<byte[]>(new FirebaseException(0, "larger than " + maxDownloadSizeBytes + " bytes"))
            : Task.FromResult(File.ReadAllBytes(file.FullName));

        /// <summary>
        /// This gives a local file URI, while the SDK gives an https download URL.
        /// </summary>
        public Task<Uri> GetDownloadUrlAsync() => file.Exists ? Task.FromResult(new Uri(file.FullName)) : Missing<Uri>();

        Task<T> Missing<T>() => Task.FromException<T>(new FirebaseException(0, "no object at " + file.FullName));
    }
}
