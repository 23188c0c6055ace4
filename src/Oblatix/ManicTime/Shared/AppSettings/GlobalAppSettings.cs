using System.Reactive.Disposables;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings kept as JSON by scope: the shipped defaults, with the stored scopes laid over them.
/// </summary>
public class GlobalAppSettings
{
    /// <summary>
    /// Arrays replace rather than combine. For example, a default [a, b] under a scope [c] gives
    /// [c].
    /// </summary>
    private static readonly JsonMergeSettings MergeSettings = new() { MergeArrayHandling = MergeArrayHandling.Replace };

    private readonly JObject _defaults;
    /// <summary>
    /// Holds only each scope's overrides, keyed by scope key. The defaults are kept apart.
    /// </summary>
    private readonly Dictionary<string, JObject> _scopes = new();
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = [];
    /// <summary>
    /// Guards both _scopes and _subscribers.
    /// </summary>
    private readonly object _syncRoot = new();
    private SettingsScopeDatabase _store;

    public GlobalAppSettings(JObject defaults)
    {
        _defaults = defaults;
    }

    public static GlobalAppSettings Load(string filePath) => new(JObject.Parse(File.ReadAllText(filePath)));

    public AppSettingsValues AppSettings => new(GetSnapshot());

    /// <summary>
    /// Loads the stored scopes; from then on commits are saved there.
    /// </summary>
    public async Task UseStoreAsync(SettingsScopeDatabase store, CancellationToken cancellationToken)
    {
        // The store is read outside the lock. Each scope is replaced under it.
        foreach (var document in await store.GetAllAsync(cancellationToken).ConfigureAwait(false))
            lock (_syncRoot)
                _scopes[document.Scope] = JObject.Parse(document.Json);

        // Set after loading, so commits made before this point stay in memory only.
        _store = store;
    }

    public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshot(SettingsScope.Global);

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot(SettingsScope.Global);

    /// <summary>
    /// The merge is rebuilt on every call. A snapshot does not follow later commits.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(params SettingsScope[] scopes) => new Snapshot(Merge(scopes, null));

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
        => GetUpdaterAsync(new[] { SettingsScope.Global }, null, cancellationToken);

    /// <summary>
    /// The updater changes the last of the scopes and reads them all; nothing is written until
    /// CommitAsync.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, int? changedByUserId, CancellationToken cancellationToken = default)
    {
        // The last scope is the one edited. An empty array throws.
        var scope = scopes[^1];
        JObject edited;
        lock (_syncRoot)
            edited = _scopes.TryGetValue(scope.Key, out var stored) ? (JObject)stored.DeepClone() : new JObject();

        return Task.FromResult<IGlobalAppSettingsUpdater>(new Updater(this, scopes, scope, edited));
    }

    /// <summary>
    /// The callback gets the new global snapshot after every commit.
    /// </summary>
    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> callback)
    {
        lock (_syncRoot)
            _subscribers.Add(callback);

        // Disposing removes the callback. If the same callback was added twice, one dispose
        // removes one of them.
        return Disposable.Create(() => { lock (_syncRoot) _subscribers.Remove(callback); });
    }

    private JObject Merge(SettingsScope[] scopes, (SettingsScope Scope, JObject Values)? replaced)
    {
        // Merging into a clone leaves the defaults untouched.
        var merged = (JObject)_defaults.DeepClone();
        lock (_syncRoot)
        {
            // Global always comes first after the defaults, then the given scopes in order, with
            // repeats dropped by Distinct, and later scopes win. For example, defaults {a:1},
            // Global {a:2} and a further scope {a:3} give a = 3.
            foreach (var scope in scopes.Prepend(SettingsScope.Global).Distinct())
            {
                // The updater's pending values stand in for its stored scope, so its reads see
                // uncommitted edits.
                var values = replaced?.Scope == scope ? replaced.Value.Values : _scopes.GetValueOrDefault(scope.Key);
                if (values != null)
                    merged.Merge(values, MergeSettings);
            }
        }

        return merged;
    }

    private async Task CommitAsync(SettingsScope scope, JObject values, CancellationToken cancellationToken)
    {
        // The scope is saved before memory changes, so a failed save leaves memory and subscribers
        // unchanged.
        if (_store != null)
            await _store.SaveAsync(scope.Key, values.ToString(Newtonsoft.Json.Formatting.None), cancellationToken).ConfigureAwait(false);

        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        lock (_syncRoot)
        {
            // The clone stops further edits through the same updater from reaching the stored
            // scope without another commit.
            _scopes[scope.Key] = (JObject)values.DeepClone();
            // The list is copied so callbacks run outside the lock and may subscribe or
            // unsubscribe.
            subscribers = _subscribers.ToArray();
        }

        foreach (var subscriber in subscribers)
            subscriber(GetSnapshot());
    }

    private class Snapshot : IGlobalAppSettingsSnapshot
    {
        protected JObject Values;

        public Snapshot(JObject values)
        {
            Values = values;
        }

        public T Get<T>(string key)
        {
            // A dotted key such as "email.port" is a path into the merged JSON. A missing token or
            // JSON null returns default(T).
            var token = Values.SelectToken(key);
            return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
        }
    }

    private class Updater : Snapshot, IGlobalAppSettingsUpdater
    {
        private readonly GlobalAppSettings _settings;
        private readonly SettingsScope[] _scopes;
        private readonly SettingsScope _scope;
        private readonly JObject _edited;

        public Updater(GlobalAppSettings settings, SettingsScope[] scopes, SettingsScope scope, JObject edited)
            : base(settings.Merge(scopes, (scope, edited)))
        {
            _settings = settings;
            _scopes = scopes;
            _scope = scope;
            _edited = edited;
        }

        /// <summary>
        /// Lists only the root keys of the edited scope, not those of the merged view.
        /// </summary>
        public IEnumerable<string> GetAllRootKeys() => _edited.Properties().Select(p => p.Name).ToArray();

        public void Set(string key, object value)
        {
            // Each dotted part walks one object level and creates any level that is missing or is
            // not an object. For example, "email.port" sets edited["email"]["port"].
            var parts = key.Split('.');
            var parent = _edited;
            foreach (var part in parts[..^1])
            {
                if (parent[part] is not JObject child)
                    parent[part] = child = new JObject();
                parent = child;
            }

            // A null value is stored as an explicit JSON null.
            parent[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            // The merged view is rebuilt at once, so Get reflects the edit before commit.
            Values = _settings.Merge(_scopes, (_scope, _edited));
        }

        public void Delete(string key)
        {
            // Removes the key from the edited scope only, so a default or lower-scope value shows
            // again. A missing key does nothing.
            _edited.SelectToken(key)?.Parent?.Remove();
            Values = _settings.Merge(_scopes, (_scope, _edited));
        }

        /// <summary>
        /// Commits the edited scope as it stands. It can be called again after further edits.
        /// </summary>
        public Task CommitAsync(CancellationToken cancellationToken = default) => _settings.CommitAsync(_scope, _edited, cancellationToken);

        public void Dispose()
        {
        }
    }
}

public record AppSettingsValues(IGlobalAppSettingsSnapshot Snapshot)
{
    public string RoleToAssignForNewUsers => Snapshot.Get<string>("users.roleToAssignForNewUsers");
}
