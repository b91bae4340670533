/*
 * Sets up a BepInEx plugin that changes how the game emits chimney smoke. Awake binds every config
 * entry, creates the registry and then applies all Harmony patches in the assembly, undoing them
 * all if any fails. Update ticks the ventilation route checks each frame, and OnApplicationQuit
 * releases the stone-material and visual caches. SmokeFrequencyPatch shortens a spawner's interval
 * only for the length of one CustomUpdate call. SmokeLimitPatch sends the Instantiate call in
 * Spawn through InstantiateLimited, which asks a shared SmokeBudget for both a per-source turn and
 * a rate token. The patches read the static config entries directly, so those entries must be
 * bound before patching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NarrowChimneys
{
    /// <summary>
    /// Plugin entry point. Config entries and the logger are static so that the static Harmony
    /// patch classes can read them without a plugin instance.
    /// </summary>
    [BepInPlugin(Id, "Narrow Chimneys", "0.5.3.1")]
    public sealed class NarrowChimneysPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony instance id, so UnpatchAll(Id) removes only patches made under it.
        /// </summary>
        internal const string Id = "com.community.narrowchimneys";
        /// <summary>
        /// Assigned first in Awake; it stays null until then, so static helpers that log must not
        /// run before Awake.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Every entry below is bound in Awake before PatchAll, so a patched method never reads an
        /// unbound (null) entry.
        /// </summary>
        internal static ConfigEntry<bool> NarrowPassages, BuildableChimney, Verbose;
        internal static ConfigEntry<float> SmokeScale;
        internal static ConfigEntry<float> ExitRadius;
        internal static ConfigEntry<bool> Guidance, Diagnostics;
        internal static ConfigEntry<bool> ResizeOutlet, CenterEmission;
        internal static ConfigEntry<bool> ResizeCloud;
        internal static ConfigEntry<float> VisualSize;
        internal static ConfigEntry<float> UpwardStrength;
        internal static ConfigEntry<float> ProbeInterval;
        internal static ConfigEntry<float> PhysicalRadius;
        internal static ConfigEntry<int> QueryBudget;
        internal static ConfigEntry<float> VisualVolume, VisualDensity, VisualOpacity;
        internal static ConfigEntry<float> EmissionFrequency, MaximumSpawns;
        internal static ConfigEntry<int> MaximumSmoke;
        internal static ConfigEntry<bool> ClipVisuals;
        internal static ConfigEntry<bool> SupportWarnings, ExpandVolume, EnhanceDensity, AdjustFrequency, LimitEmission, RouteCheck, UseProfiles, ProfileFrequency, OverrideSpawnRate;
        internal static ConfigEntry<float> SpawnRateMultiplier, RouteInterval, RouteHeight, RouteGrace, ProfileCloudScale, ProfileDensityScale;
        internal static ConfigEntry<int> RouteBudget;
        internal static ConfigEntry<SmokeProfile> Profile;
        internal static ConfigEntry<StoneMaterialMode> MaterialMode;
        internal static ConfigEntry<bool> SurfaceColors;
        internal static ChimneyRegistry Registry;
        /// <summary>
        /// Kept so that OnDestroy can remove exactly the patches this instance applied.
        /// </summary>
        private Harmony harmony;

        /// <summary>
        /// The order matters: bind the config, save it, create the registry, then patch. Patching
        /// last ensures the config and registry already exist when patched game code first runs.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            NarrowPassages = Config.Bind("Smoke", "EnableNarrowPassages", true, "Уменьшать физические коллайдеры новых частиц дыма, включая проходы между обычными блоками. Независимо от визуальных настроек.");

            // AcceptableValueRange makes BepInEx clamp stored values into the range, so a
            // hand-edited 2.0 is read back as 1.0.
            SmokeScale = Config.Bind("Smoke", "ColliderRadiusMultiplier", 0.25f,
                new ConfigDescription("Множитель исходных размеров коллайдера. После изменения перезапустите игру.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            PhysicalRadius = Config.Bind("Smoke", "PhysicalRadius", 0.1f,
                new ConfigDescription("Максимальный локальный радиус сферы/капсулы в метрах. Рассчитывается от исходного размера; направление не уменьшает его ради прохождения препятствий.",
                    new AcceptableValueRange<float>(0.03f, 0.5f)));
            ExitRadius = Config.Bind("Smoke", "OutletTestRadius", 0.1f,
                new ConfigDescription("Максимальный радиус проверки выхода в метрах. Не увеличивает меньший исходный радиус. Применяется при ResizeOutlet=true.",
                    new AcceptableValueRange<float>(0.01f, 0.5f)));
            ResizeOutlet = Config.Bind("Ventilation", "ResizeOutlet", true, "Изменять радиус проверки выхода независимо от движения частиц. Проверяется место выпуска, а не весь путь до неба.");
            RouteCheck = Config.Bind("Ventilation", "CheckEnclosedRoute", true, "Дополнительно искать вентиляционный маршрут. Только подтверждённый закрытый объём добавляет блокировку; неизвестный результат оставляет штатные проверки. False — поведение 0.4.0/0.5.0.");
            RouteInterval = Config.Bind("Ventilation", "RouteInterval", 2f, new ConfigDescription("Пауза между проверками источника в секундах; открытие выхода обнаруживается также у неактивного источника.", new AcceptableValueRange<float>(0.5f, 10f)));
            RouteHeight = Config.Bind("Ventilation", "RouteHeight", 8f, new ConfigDescription("Дальность поиска свободного подъёма в метрах. Выход за пределы поиска не считается стеной.", new AcceptableValueRange<float>(2f, 16f)));
            RouteGrace = Config.Bind("Ventilation", "ClosedGrace", 3f, new ConfigDescription("Задержка подтверждённой блокировки в секундах. Штатные проверки Fireplace/SmokeSpawner сохраняются.", new AcceptableValueRange<float>(1f, 10f)));
            RouteBudget = Config.Bind("Ventilation", "QueriesPerFrame", 128, new ConfigDescription("Общий бюджет физических запросов проверки вентиляции за кадр, отдельно от движения частиц.", new AcceptableValueRange<int>(32, 512)));
            CenterEmission = Config.Bind("Emission", "CenterEmission", true, "Убрать случайное смещение только при создании Smoke. Исходный разброс затем восстанавливается; проверка вентиляции не меняется.");
            Guidance = Config.Bind("Motion", "EnableGuidance", true,
                "Направлять Rigidbody к доступному пути вверх; в новых крытых оголовках — к боковым проёмам. Коллизии сохраняются.");
            UpwardStrength = Config.Bind("Motion", "UpwardStrength", 3f,
                new ConfigDescription("Сила реакции направления в секунду. Ноль отключает дополнительную силу; телепортации нет.",
                    new AcceptableValueRange<float>(0f, 8f)));
            ProbeInterval = Config.Bind("Motion", "ProbeInterval", 0.35f,
                new ConfigDescription("Интервал локального поиска для одной частицы в секундах. Большие значения снижают нагрузку.",
                    new AcceptableValueRange<float>(0.15f, 2f)));
            QueryBudget = Config.Bind("Motion", "QueryBudgetPerFrame", 192,
                new ConfigDescription("Общий предел физических запросов направления за кадр для всех частиц.",
                    new AcceptableValueRange<int>(32, 1024)));

            VisualSize = Config.Bind("Visual", "CloudSize", 0.45f, new ConfigDescription("Базовый визуальный диаметр облака в метрах. Не изменяет коллайдер. Для сравнения с 0.4.0 используйте 0.45.", new AcceptableValueRange<float>(0.05f, 4f)));
            ResizeCloud = Config.Bind("Visual", "ResizeCloud", true, "Применять CloudSize независимо от физики и выпуска. False возвращает исходный размер рендера игры (обычно 4 м), а не размер 0.4.0.");
            UseProfiles = Config.Bind("Presentation", "UseProfiles", true, "Применять профиль только к визуальному дыму и частоте. False использует отдельные параметры 0.5.0; физика и вентиляция профилем не меняются.");
            Profile = Config.Bind("Presentation", "Profile", SmokeProfile.Dense, "Original — штатный размер/частота; Dense — диаметр до 3 м вне стен, плотность 1.2, частота 4×; Performance — меньшая визуальная нагрузка. Физика не меняется; реальный поток ограничен бюджетом и локальными препятствиями.");
            ProfileCloudScale = Config.Bind("Presentation", "CloudScale", 1f, new ConfigDescription("Независимый множитель размера выбранного профиля.", new AcceptableValueRange<float>(0.25f, 2f)));
            ProfileDensityScale = Config.Bind("Presentation", "DensityScale", 1f, new ConfigDescription("Независимый множитель плотности выбранного профиля; Opacity применяется отдельно.", new AcceptableValueRange<float>(0.5f, 2f)));
            ProfileFrequency = Config.Bind("Emission", "UseProfileFrequency", true, "Применять частоту профиля при UseProfiles=true. False оставляет штатную частоту, если отдельно не включён AdjustFrequency.");
            OverrideSpawnRate = Config.Bind("Emission", "OverrideSpawnRate", false, "Использовать точный SmokeSpawnRateMultiplier вместо частоты профиля и старого FrequencyMultiplier. Позволяет независимо сравнить 1×–5×. False возвращает профиль/старые настройки; собственный генератор дыма не запускается.");
            // Used only when OverrideSpawnRate is true. SmokeBudget.Rate clamps it again to 1–5,
            // so it divides the native interval directly: 0.5 s at 4 becomes 0.125 s.
            SpawnRateMultiplier = Config.Bind("Emission", "SmokeSpawnRateMultiplier", 4f, new ConfigDescription("Точный множитель исходной частоты при OverrideSpawnRate=true: 1 — исходная, 2 — двойная, 3 — тройная, 4 — четырёхкратная, 5 — экспериментальная. Для исходного интервала 0.5 с: 0.5/0.25/0.167/0.125/0.1 с. Это попытки, а не гарантия выпуска: сохраняются блокировка и лимит физических объектов. Не умножается повторно на Dense.", new AcceptableValueRange<float>(1f, 5f)));
            VisualVolume = Config.Bind("Visual", "VolumeMultiplier", 2f,
                new ConfigDescription("Множитель визуального диаметра. Действует при ExpandVolume=true; коллайдеры не меняются.",
                    new AcceptableValueRange<float>(1f, 3f)));
            ExpandVolume = Config.Bind("Visual", "ExpandVolume", true, "Включить дополнительный объём версии 0.5.0. False оставляет только CloudSize, как в 0.4.0.");
            EnhanceDensity = Config.Bind("Visual", "AdjustDensityAndOpacity", true, "Применять Density и Opacity. False возвращает исходную прозрачность рендера, как в 0.4.0. Нейтральные значения отдельных множителей: 1.");
            VisualDensity = Config.Bind("Visual", "Density", 1.6f,
                new ConfigDescription("Оптическая плотность исходной текстуры дыма. Не создаёт объекты и не меняет коллайдеры; 1 — нейтральное значение.",
                    new AcceptableValueRange<float>(0.5f, 2.5f)));
            VisualOpacity = Config.Bind("Visual", "Opacity", 1f,
                new ConfigDescription("Множитель непрозрачности. 1 не ослабляет дым; меньшее значение делает его прозрачнее. Независимо от физического размера и частоты.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
            ClipVisuals = Config.Bind("Visual", "LimitCloudNearSolids", true, "Ограничивать размер облака свободным объёмом у стен. До 64 дополнительных запросов в кадре. False отключает только это визуальное ограничение.");
            // Multiplied with the profile rate in SmokeBudget.Rate, and the product is clamped to
            // 0.5–5. SmokeBudget.Interval then keeps the shortened interval at 0.1 s or more.
            EmissionFrequency = Config.Bind("Emission", "FrequencyMultiplier", 1f,
                new ConfigDescription("Старый множитель частоты при AdjustFrequency=true и OverrideSpawnRate=false. Совмещается с профилем, суммарно не более 5×, ускоренный интервал не ниже 0.1 с. Для точного сравнения 1×–5× используйте SmokeSpawnRateMultiplier.",
                    new AcceptableValueRange<float>(0.5f, 2f)));
            AdjustFrequency = Config.Bind("Emission", "AdjustFrequency", false, "Менять частоту выпуска. False оставляет точный исходный интервал источника, как в 0.4.0.");
            LimitEmission = Config.Bind("Performance", "LimitEmission", true, "Включить новые ограничения количества объектов и скорости создания. False возвращает исходный выпуск 0.4.0. Ограничение нагрузки не объявляет свободную вентиляцию заблокированной.");
            // TryTake clamps this again to 8–96, so values outside the range never reach the
            // active-count check.
            MaximumSmoke = Config.Bind("Performance", "MaximumActiveSmoke", 96,
                new ConfigDescription("Предел активных Smoke, включая исчезающие объекты. Буфер игры рассчитан на 100 частиц; предел применяется только при LimitEmission=true.",
                    new AcceptableValueRange<int>(8, 96)));
            // Serves as the refill rate in tokens per second for SmokeBudget.TryTake. The bucket
            // created in SmokeLimitPatch holds at most 10 tokens.
            MaximumSpawns = Config.Bind("Performance", "MaximumSpawnsPerSecond", 24f,
                new ConfigDescription("Общий бюджет создания физических объектов в секунду; запас до 10 для одновременных выпусков. При перегрузке источники получают очередь разрешений; отложенные частицы не создаются. Одиночный штатный источник с интервалом 0.5 с не ограничивается значением 12.",
                    new AcceptableValueRange<float>(1f, 30f)));
            SupportWarnings = Config.Bind("Building", "SupportWarnings", true, "Показывать предварительное предупреждение о слабой опоре. Не запрещает размещение и не заменяет WearNTear; кронштейн необязателен.");
            MaterialMode = Config.Bind("Building", "StoneMaterial", StoneMaterialMode.DetailedPBR, "Сохранённый ключ совместимости 0.5.2. В 0.5.3 оба значения используют проверенный Custom/Piece и безопасный согласованный атлас; исходный атлас stone не назначается процедурным UV напрямую. Требуется перезапуск.");
            SurfaceColors = Config.Bind("Building", "SurfaceDiagnosticColors", false, "Визуальная диагностика: камень оранжевый, раствор бирюзовый, внутренняя облицовка синяя, металл фиолетовый; зелёные контуры показывают открытые проёмы. Выключено по умолчанию, не меняет коллайдеры, опоры или дым. Переключение отображается примерно за 0.5 с.");
            Diagnostics = Config.Bind("Logging", "Diagnostics", false,
                "Маркеры физического центра дыма (до 12 частиц), препятствий и диагностика поддержки, здоровья и разрушения.");
            BuildableChimney = Config.Bind("Building", "EnableBuildableChimney", true,
                "Регистрировать модули, необязательный кронштейн и старый NC_Chimney. Не отключайте при загрузке мира с такими деталями.");
            Verbose = Config.Bind("Logging", "Verbose", false, "Подробный журнал коллайдеров и источников. Может создавать много записей.");
            // Writes any newly added keys with their defaults to the config file, so every option
            // can be seen and edited after the first run.
            Config.Save();

            Registry = new ChimneyRegistry();
            harmony = new Harmony(Id);
            try
            {
                // Applies every [HarmonyPatch] class in this assembly. SmokeLimitPatch's
                // transpiler throws if Spawn's IL does not match, and that exception lands in the
                // catch below.
                harmony.PatchAll(typeof(NarrowChimneysPlugin).Assembly);
                Log.LogInfo($"Loaded 0.5.3.1 experimental; profile={Profile.Value}, profiles={UseProfiles.Value}, overrideRate={OverrideSpawnRate.Value}, manualRate={SpawnRateMultiplier.Value}, route={RouteCheck.Value}; physicalRadius={PhysicalRadius.Value}; countLimit={MaximumSmoke.Value}; spawnBudget={MaximumSpawns.Value}/s");
            }
            catch (Exception ex)
            {
                // Never leave a half-patched native smoke controller; otherwise the
                // failing composite transpiler can strand all new Smoke objects.
                harmony.UnpatchAll(Id);
                Log.LogError($"Patch installation failed; patches rolled back: {ex}");
            }
        }

        private void Update()
        {
            // Runs once per frame. The ventilation checks spread their physics queries across
            // frames using their own per-frame budget.
            VentilationRoutes.Tick();
        }

        private void OnApplicationQuit()
        {
            StoneMaterials.Release();
            ChimneyFactory.ReleaseVisualCache();
        }


        /// <summary>
        /// Checks Verbose on each call, so a change to the setting at runtime takes effect at once.
        /// </summary>
        internal static void Detail(string message) { if (Verbose.Value) Log.LogInfo(message); }
        /// <summary>
        /// Static and never cleared, so each context string is logged at most once for the life of
        /// the process.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();
        internal static void ErrorOnce(string context, Exception ex)
        {
            // HashSet.Add returns false for a context already seen, which silences repeated errors
            // from per-frame patches such as the blockage diagnostics.
            if (reported.Add(context)) Log.LogError($"{context}: {ex}");
        }
        /// <summary>
        /// The null-conditional covers the case where Awake threw before the Harmony instance was
        /// created.
        /// </summary>
        private void OnDestroy() { harmony?.UnpatchAll(Id); }
    }

    /// <summary>
    /// Holds one lazily created shared resource until Release is called.
    /// </summary>
    internal sealed class SharedResourceCache<T> where T : class
    {
        private T value;

        internal T Get(Func<T> create)
        {
            T result = value;
            // A null result from create is not cached, so the next Get calls create again.
            if (result == null)
                value = result = create();
            return result;
        }

        /// <summary>
        /// Does nothing when empty, so calling it twice disposes only once.
        /// </summary>
        internal void Release(Action<T> dispose)
        {
            if (value == null)
                return;

            T resource = value;
            // The field is cleared before dispose runs. A later Get therefore builds a fresh
            // resource instead of returning the disposed one, even if dispose throws.
            value = null;
            dispose(resource);
        }
    }

    /// <summary>
    /// Gates smoke creation in two stages: a FIFO queue that gives each source a turn, then a token
    /// bucket combined with a cap on active objects.
    /// </summary>
    internal sealed class SmokeBudget
    {
        internal SmokeBudget(int burst = 2)
        {
            // Clamps the bucket capacity to 2–10. SmokeLimitPatch passes 10.
            this.burst = Math.Max(2, Math.Min(10, burst));
        }

        /// <summary>
        /// Fractional tokens; refilled in proportion to elapsed time and never above burst.
        /// </summary>
        private double tokens;
        private readonly int burst;
        internal enum Rejection { None, ActiveLimit, RateLimit, SourceTurn }
        internal Rejection LastRejection { get; private set; }
        /// <summary>
        /// NaN marks that TryTake has not run yet, so its first call starts with exactly one token.
        /// </summary>
        private double lastTime = double.NaN;
        /// <summary>
        /// Seen is the last time this source asked. KeepAlive is how long it may go without asking
        /// before it loses its place in the queue.
        /// </summary>
        private sealed class Request
        {
            internal int Source;
            internal double Seen;
            internal double KeepAlive;
        }
        /// <summary>
        /// waiting keeps the turn order and pending finds a source's entry by instance id. Both
        /// hold the same Request objects and are always added to and removed from together.
        /// </summary>
        private readonly Queue<Request> waiting = new Queue<Request>();
        private readonly Dictionary<int, Request> pending = new Dictionary<int, Request>();
        private double lastRequest = double.NaN;

        /// <summary>
        /// A source may spend a token only when its request is at the head of the queue. Example: A
        /// is served and leaves the queue; B then asks while tokens are empty and stays at the
        /// head. When A asks again it is queued behind B and gets SourceTurn until B is served or
        /// expires.
        /// </summary>
        internal bool TryTakeForSource(double now, int activeCount, int maximum, double rate, int source, double interval)
        {
            // If time has gone backwards, for example because Time.time restarted, the stale Seen
            // values would never expire, so the queue is cleared.
            if (now < lastRequest) { waiting.Clear(); pending.Clear(); }
            lastRequest = now;
            // Old queued spawners holding a larger/original interval must expire;
            // new sources are served ahead of reinserting existing emitters.
            while (waiting.Count > 0 && now - waiting.Peek().Seen > waiting.Peek().KeepAlive)
                pending.Remove(waiting.Dequeue().Source);
            Request request;
            if (!pending.TryGetValue(source, out request))
            {
                // At most 256 distinct sources wait at once. A new source beyond that is refused
                // without being queued.
                if (waiting.Count >= 256) { LastRejection = Rejection.SourceTurn; return false; }
                request = new Request { Source = source };
                waiting.Enqueue(request);
                pending.Add(source, request);
            }
            request.Seen = now;
            // A source is dropped after missing about two of its intervals, with a floor of 2 s: a
            // 0.5 s interval gives 2 s, a 1.5 s interval gives 3 s.
            request.KeepAlive = System.Math.Max(2.0, interval * 2.0);
            if (waiting.Peek() != request) { LastRejection = Rejection.SourceTurn; return false; }
            // When the bucket refuses, the request stays at the head with its place kept, and
            // LastRejection holds the reason TryTake set.
            if (!TryTake(now, activeCount, maximum, rate)) return false;
            waiting.Dequeue();
            pending.Remove(source);
            return true;
        }

        /// <summary>
        /// Token bucket with an active-object cap. Example: rate 24/s, 0.2 tokens, 0.1 s since the
        /// last call gives 0.2 + 2.4 = 2.6 tokens, so the spawn is allowed and 1.6 tokens remain.
        /// </summary>
        internal bool TryTake(double now, int activeCount, int maximum, double rate)
        {
            // These clamps match the config ranges, so direct callers cannot go beyond them
            // either.
            rate = Math.Max(1.0, Math.Min(30.0, rate));
            maximum = Math.Max(8, Math.Min(96, maximum));
            if (double.IsNaN(lastTime) || now < lastTime) { lastTime = now; tokens = 1.0; }
            tokens = Math.Min(burst, tokens + Math.Max(0.0, now - lastTime) * rate);
            lastTime = now;
            // The active cap is checked before the tokens. A refusal consumes no token, but the
            // refill and lastTime still advance.
            LastRejection = activeCount >= maximum ? Rejection.ActiveLimit : (tokens < 1.0 ? Rejection.RateLimit : Rejection.None);
            if (LastRejection != Rejection.None) return false;
            tokens -= 1.0;
            return true;
        }

        /// <summary>
        /// A multiplier of exactly 1 returns the native interval untouched. Otherwise the
        /// multiplier is clamped to 0.5–5 with a 0.1 s floor: 0.5/4 = 0.125, 0.3/5 = 0.06 becomes
        /// 0.1, and 0.5 at ×0.5 becomes 1.0.
        /// </summary>
        internal static float Interval(float original, float multiplier)
        {
            return multiplier == 1f ? original : Math.Max(0.1f, original / Math.Max(0.5f, Math.Min(5f, multiplier)));
        }

        internal static float Rate(bool useProfile, SmokeProfile profile, bool legacyEnabled, float legacyRate,
            bool explicitOverride, float explicitRate)
        {
            // Explicit 1×–5× control is native and returns before starting the
            // separate generator. Otherwise the legacy/profile combination stays
            // bounded when another component changes one setting.
            if (explicitOverride)
                return Math.Max(1f, Math.Min(5f, explicitRate));
            // Without profiles the base rate is 1, so only the legacy multiplier, if enabled,
            // changes the rate.
            float rate = useProfile ? SmokePresentation.For(profile, 4f).Rate : 1f;
            if (legacyEnabled)
                rate *= legacyRate;
            // Example: a profile rate of 4 with legacy 2 gives 8, which is clamped to 5. Legacy
            // 0.5 alone gives 0.5, which doubles the interval.
            return Math.Max(0.5f, Math.Min(5f, rate));
        }
    }

    /// <summary>
    /// Runs after the native blockage test and logs a sample only when the result is blocked and
    /// Diagnostics is on.
    /// </summary>
    [HarmonyPatch(typeof(SmokeSpawner), "TestBlocked")]
    internal static class SmokeEmissionDiagnostics
    {
        /// <summary>
        /// next is the end of the current 5 s quiet window. blocked counts every blocked call since
        /// load while diagnostics are on, including calls that are not logged.
        /// </summary>
        private static float next; private static int blocked;
        /// <summary>
        /// Shared non-allocating buffer. With 32 hits the log marks the list as truncated.
        /// </summary>
        private static readonly Collider[] hits = new Collider[32];
        private static void Postfix(SmokeSpawner __instance, bool __result)
        {
            if (!NarrowChimneysPlugin.Diagnostics.Value || !__result) return;
            blocked++;
            // Stays silent only inside the window [next−5, next). If time has jumped back before
            // the window, for example after a restart of Time.time, it logs at once instead of
            // staying quiet until the old deadline.
            if (Time.time < next && Time.time >= next - 5f) return;
            next = Time.time + 5f;
            try
            {
                // Repeats the overlap with the spawner's own test radius and mask to list the
                // colliders that block it.
                int hitCount = Physics.OverlapSphereNonAlloc(__instance.transform.position, __instance.m_testRadius, hits,
                    __instance.m_testMask.value, QueryTriggerInteraction.UseGlobal);
                var names = new List<string>();
                for (int i = 0; i < hitCount; i++)
                {
                    // Each slot is cleared after reading so that the static buffer does not keep
                    // destroyed colliders alive.
                    Collider hit = hits[i]; hits[i] = null; if (!hit) continue;
                    if (names.Count < 12) names.Add($"{hit.name}:layer={LayerMask.LayerToName(hit.gameObject.layer)},smoke={(bool)hit.GetComponentInParent<Smoke>()},trigger={hit.isTrigger}");
                }
                NarrowChimneysPlugin.Log.LogInfo($"Smoke blocked sample: blockedCalls={blocked}, source={__instance.GetInstanceID()}, interval={__instance.m_interval:F3}, testRadius={__instance.m_testRadius}, testMask={__instance.m_testMask.value}; localHits={hitCount}{(hitCount==hits.Length?"+ truncated":"")}; {string.Join(";", names)}. Result includes any ventilation patches; no hits may mean route blockage. Higher spawn frequency does not bypass native TestBlocked.");
            }
            catch (Exception ex) { NarrowChimneysPlugin.ErrorOnce("Smoke blockage diagnostics failed", ex); }
        }
    }

    /// <summary>
    /// Changes a spawner's interval only while its CustomUpdate runs; any code that reads
    /// m_interval during that call sees the shortened value.
    /// </summary>
    [HarmonyPatch(typeof(SmokeSpawner), "CustomUpdate")]
    internal static class SmokeFrequencyPatch
    {
        /// <summary>
        /// __state captures the native interval before any change, so the finalizer always has a
        /// value to restore.
        /// </summary>
        internal static bool Prefix(SmokeSpawner __instance, out float __state)
        {
            __state = __instance.m_interval;
            // A disabled spawner skips the original CustomUpdate entirely; the finalizer still
            // runs and writes back the unchanged value.
            if (!__instance.isActiveAndEnabled) return false;
            if (__instance.m_smokePrefab && __instance.m_smokePrefab.GetComponent<Smoke>())
            {
                float multiplier = SmokeBudget.Rate(NarrowChimneysPlugin.UseProfiles.Value && NarrowChimneysPlugin.ProfileFrequency.Value,
                    NarrowChimneysPlugin.Profile.Value, NarrowChimneysPlugin.AdjustFrequency.Value,
                    NarrowChimneysPlugin.EmissionFrequency.Value, NarrowChimneysPlugin.OverrideSpawnRate.Value,
                    NarrowChimneysPlugin.SpawnRateMultiplier.Value);
                // Only spawners whose prefab has a Smoke component are changed. Example: 0.5 s at
                // multiplier 4 gives 0.125 s for this call.
                if (multiplier != 1f) __instance.m_interval = SmokeBudget.Interval(__state, multiplier);
            }
            return true;
        }
        /// <summary>
        /// Harmony finalizers also run when the original throws or is skipped, so the restore
        /// happens on every path.
        /// </summary>
        internal static void Finalizer(SmokeSpawner __instance, float __state)
        {
            // Fireplace retains and reuses the same tiny spawner objects in its
            // lifetime pool. Never let a frequency setting permanently persist.
            __instance.m_interval = __state;
        }
    }

    /// <summary>
    /// Sends the one Instantiate&lt;GameObject&gt; in Spawn through InstantiateLimited so that each
    /// smoke object passes the shared budget.
    /// </summary>
    [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
    internal static class SmokeLimitPatch
    {
        /// <summary>
        /// One budget for all spawners, with a burst of 10 tokens. The Report log prints this value
        /// as a fixed number.
        /// </summary>
        private static readonly SmokeBudget budget = new SmokeBudget(10);
        private static float nextLog;
        /// <summary>
        /// Counters run from plugin load and are reported every 5 s when diagnostics are on.
        /// </summary>
        private static int created;
        private static int activeDenied;
        private static int rateDenied;
        private static int turnDenied;

        /// <summary>
        /// Same arguments as the replaced Instantiate plus the calling spawner. It returns null
        /// when the spawner is missing or inactive, or when the budget refuses.
        /// </summary>
        internal static GameObject InstantiateLimited(GameObject original, Vector3 position,
            Quaternion rotation, SmokeSpawner source)
        {
            if (!source || !source.isActiveAndEnabled) return null;
            // A prefab without a Smoke component is instantiated with no budget check, so only
            // smoke counts against the limits.
            if (!original || !original.GetComponent<Smoke>()) return UnityEngine.Object.Instantiate(original, position, rotation);

            // With LimitEmission off this is skipped and every smoke spawn goes ahead. The
            // source's current m_interval sets how long its queue entry is kept.
            if (NarrowChimneysPlugin.LimitEmission.Value &&
                !budget.TryTakeForSource(Time.time, Smoke.Instances.Count, NarrowChimneysPlugin.MaximumSmoke.Value,
                NarrowChimneysPlugin.MaximumSpawns.Value, source.GetInstanceID(), source.m_interval))
            {
                // Any rejection other than ActiveLimit or SourceTurn is counted as a rate refusal.
                if (budget.LastRejection == SmokeBudget.Rejection.ActiveLimit) activeDenied++;
                else if (budget.LastRejection == SmokeBudget.Rejection.SourceTurn) turnDenied++;
                else rateDenied++;
                Report(source);
                return null;
            }
            GameObject result = UnityEngine.Object.Instantiate(original, position, rotation);
            created++;
            Report(source);
            return result;
        }
        /// <summary>
        /// Throttled to one line every 5 s for all spawners. It is reached only for Smoke prefabs,
        /// so the GetComponent below finds a component.
        /// </summary>
        private static void Report(SmokeSpawner source)
        {
            if (!NarrowChimneysPlugin.Diagnostics.Value || Time.time < nextLog) return;
            nextLog = Time.time + 5f;
            Smoke prefab = source.m_smokePrefab.GetComponent<Smoke>();
            NarrowChimneysPlugin.Log.LogInfo($"Smoke emission totals since plugin load: created={created}, deniedActive={activeDenied}, deniedRate={rateDenied}, deniedTurn={turnDenied}; limitsEnabled={NarrowChimneysPlugin.LimitEmission.Value}, active={Smoke.Instances.Count}/{NarrowChimneysPlugin.MaximumSmoke.Value}, unfaded={Smoke.GetTotalSmoke()}, rateBudget={NarrowChimneysPlugin.MaximumSpawns.Value}/s, burst=10; source={source.GetInstanceID()}, effectiveInterval={source.m_interval:F3}, ttl={prefab.m_ttl}, fade={prefab.m_fadetime}; stock renderer chunk capacity=100");
        }

        /// <summary>
        /// The matching instruction is changed in place rather than replaced, so any labels or
        /// exception blocks on the original call stay with the new ldarg.0.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0; List<CodeInstruction> replacement = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Call && instruction.operand is MethodInfo m
                    && m.DeclaringType == typeof(UnityEngine.Object) && m.Name == "Instantiate"
                    && m.IsGenericMethod && m.GetGenericArguments()[0] == typeof(GameObject) && m.GetParameters().Length == 3)
                {
                    // Load SmokeSpawner.this as the fourth argument, after the
                    // original prefab/position/rotation values already on stack.
                    instruction.opcode = OpCodes.Ldarg_0; instruction.operand = null; replacement.Add(instruction);
                    // The stack now holds prefab, position, rotation and this, which matches
                    // InstantiateLimited's parameters. Its GameObject return takes the place of
                    // Instantiate's result.
                    replacement.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SmokeLimitPatch), nameof(InstantiateLimited))));
                    replaced++;
                }
                else replacement.Add(instruction);
            }
            // No match or more than one match aborts patching; the exception reaches Awake, which
            // removes every patch.
            if (replaced != 1) throw new InvalidOperationException("Unsupported SmokeSpawner.Spawn IL: expected exactly one Instantiate<GameObject> call");
            return replacement;
        }
    }
}
