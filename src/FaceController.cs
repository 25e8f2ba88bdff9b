/*
 * Draws a cartoon face built from primitive meshes on a character's head bone and animates it each
 * frame from the character's state. Create finds the head, then runs Build, Measure and, for
 * characters, Reflect; failures after Build are only logged, and the face keeps working with fewer
 * inputs. Each frame the caller runs Tick. Tick refits the face to the head mesh when
 * FaceMod.FitVersion changes, reads the state, flags, rigidbody speeds and voice audio, picks one
 * target Pose, eases toward it and calls Apply to place every part. Calibrate writes
 * FaceMod.AutoFwd and AutoUp, which are shared by all faces.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace GBFaces
{
    // Jedna twarz: obrazek z dodatkowych siatek (prymitywow), dosieniety do kosci glowy.
    internal class FaceController
    {
        /// <summary>
        /// Shared by all faces: the first Create call, whether it fails or succeeds, logs one
        /// hierarchy dump, and later calls skip it.
        /// </summary>
        static bool dumped;

        /// <summary>
        /// Each lip is a row of LipSegments spheres, and both rows use the same x positions. Only
        /// the lower row's renderers are kept, so that row can be hidden while the mouth is closed.
        /// </summary>
        readonly Transform[] lipU = new Transform[LipSegments];   // gorna warga - odcinki
        readonly Transform[] lipL = new Transform[LipSegments];   // dolna warga
        readonly Renderer[] lipLR = new Renderer[LipSegments];
        const int LipSegments = 13;
        /// <summary>
        /// BrowSegments spheres per brow: browRT is drawn on the +x side with raiseR, and browLT is
        /// mirrored on the -x side with raiseL.
        /// </summary>
        readonly Transform[] browLT = new Transform[BrowSegments], browRT = new Transform[BrowSegments];
        const int BrowSegments = 7;
        /// <summary>
        /// World-space size the face root is scaled to. It stays 0.4 unless Measure reads a head
        /// collider whose largest side lies between 0.05 and 3.
        /// </summary>
        float headDiameter = 0.4f;

        /// <summary>
        /// AudioSources on transforms whose name contains "voice"; if any of them is playing, the
        /// face talks.
        /// </summary>
        readonly List<AudioSource> voices = new List<AudioSource>();
        static bool audioLogged;
        /// <summary>
        /// Lower-cased state text from the previous Tick, compared each frame to detect take-off
        /// and landing.
        /// </summary>
        string lastState = "";
        /// <summary>
        /// Seconds left before the next idle expression may start. It counts down only while
        /// nothing else drives the face.
        /// </summary>
        float idleWait = 2f;
        /// <summary>
        /// Index into EmoteNames and the EmotePose cases; while it is 0 or more, it overrides every
        /// state-driven expression.
        /// </summary>
        public int Emote = -1;          // aktywna mimika reczna (-1 = brak)
        /// <summary>
        /// Seconds since the state left a jump or fall. Starting at 9 keeps the first jolts from
        /// being treated as landings.
        /// </summary>
        float sinceLanding = 9f;
        /// <summary>
        /// Remaining emote time. Tick clears Emote when this reaches zero, but only if it was
        /// positive when the emote started.
        /// </summary>
        public float EmoteLeft;
        float emoteT;

        /// <summary>
        /// Last FaceMod.FitVersion applied. Starting at -1 makes the first Tick run FitHead, unless
        /// that version is also -1.
        /// </summary>
        int fitVer = -1;                // wersja dopasowania twarzy
        /// <summary>
        /// Sphere used by SurfaceZ when there is no height map: centre (fitCx, fitCy), radius fitR.
        /// fitCz is set so the sphere's front lies at fitCz + fitR.
        /// </summary>
        float fitCy = 0.41f, fitCz = 0.05f, fitR = 0.5f;      // pomiar bryly glowy (jednostki twarzy)
        float hurtPower;
        float airTime;
        bool hasMap;
        /// <summary>
        /// Indexed [x cell, y cell]. A NaN cell has no known surface, and any SurfaceZ sample that
        /// touches it falls back to the sphere.
        /// </summary>
        float[,] hmap;                  // wysokosc powierzchni glowy (z) na siatce x/y (lepsze przyleganie do zakrzywionych policzkow)
        /// <summary>
        /// The grid has HN cells of HCell each per side, so it covers 46 × 0.04 = 1.84 face units
        /// in both x and y.
        /// </summary>
        const int HN = 46;
        const float HCell = 0.04f;
        float fitCx;                    // srodek glowy w jednostkach twarzy
        /// <summary>
        /// Face-unit coordinates of the map's lower corner, set so the map is centred on (fitCx,
        /// fitCy).
        /// </summary>
        float mapX0, mapY0;

        /// <summary>
        /// Bool members found by Reflect: names with attack words go into angerFlags, and names
        /// with holding or climbing words go into strainFlags. If any member in a list reads true,
        /// the matching expression is shown.
        /// </summary>
        readonly List<MemberInfo> angerFlags = new List<MemberInfo>();
        readonly List<MemberInfo> strainFlags = new List<MemberInfo>();
        /// <summary>
        /// Field or property that holds the character's state. It is read every Tick and turned
        /// into lower-case text for substring checks.
        /// </summary>
        MemberInfo stateMember;
        /// <summary>
        /// Static caps on repeated log messages, counted across all faces.
        /// </summary>
        static int stateLogCount;
        static int hurtLogCount;
        static int fitLogCount;

        /// <summary>
        /// True when the face sits on a character rather than a plain object. Without it, Measure,
        /// FitHead and the flag checks skip their rig-specific work.
        /// </summary>
        readonly bool hasActorLogic;
        static bool membersLogged;

        /// <summary>
        /// Current smoothed expression values that Apply turns into geometry; Tick eases them
        /// toward the chosen Pose each frame.
        /// </summary>
        float open, smile, angry, raiseL, raiseR, wide;
        float pucker;                   // dziubek
        float time;
        float seed;
        bool visible = true;
        bool wasKnocked;
        float skew;                     // krzywy usmiech (luz / zlosliwosc)
        float tongueOut;                // jezyk na wierzchu
        float wob;                      // drzenie (smiech / gniew) - szybki szum
        /// <summary>
        /// idleLeft is the remaining time of the current idle expression, and idleT is its elapsed
        /// time, which is passed to EmotePose as t.
        /// </summary>
        float idleLeft, idleT;          // chwilowa mimika w stanie spoczynku
        int idleKind;
        /// <summary>
        /// Emote ids allowed as idle expressions; id 8, the yawn, gets a longer duration in Tick.
        /// </summary>
        static readonly int[] IdleSet = { 0, 7, 8, 10, 13, 14, 6, 4, 5 };  // grin, smirk, yawn, whistle, chew, wink, tongue, O, kiss

        public Component Actor;
        public Transform Head;
        public float Laugh;

        GameObject root;
        /// <summary>
        /// Materials assigned to the parts, destroyed one by one in Destroy.
        /// </summary>
        readonly List<Material> mats = new List<Material>();  // wlasne materialy czesci, niszczone z twarza
        Transform mouth, tongue, teeth;
        Renderer mouthR, tongueR, teethR;

        /// <summary>
        /// Rigidbodies on the chest and hand colliders found by Measure. A missing one just turns
        /// off the hit or punch check that needs it.
        /// </summary>
        Rigidbody rbL, rbR, rbChest;
        /// <summary>
        /// Chest velocity from the previous Tick. hasPrevVel stops the first frame from measuring a
        /// change from zero.
        /// </summary>
        Vector3 prevVel;
        bool hasPrevVel;
        /// <summary>
        /// Countdown timers: punchHold keeps anger for 0.5 s after a fast hand movement, and
        /// hurtHold keeps the hurt face after a jolt.
        /// </summary>
        float punchHold;
        float hurtHold;

        /// <summary>
        /// Private, so faces only come from Create. seed offsets the noise and sine phases so
        /// several faces don't move in step, and the first idle wait is 1.5 to 4.5 s.
        /// </summary>
        FaceController(Component actor, Transform head, bool hasActorLogic)
        {
            Actor = actor;
            Head = head;
            this.hasActorLogic = hasActorLogic;
            seed = UnityEngine.Random.value * 100f;
            idleWait = 1.5f + UnityEngine.Random.value * 3f;
        }

        // ---------------------------------------------------------------
        public static FaceController Create(Component actor, bool isActor, MelonLogger.Instance log)
        {
            // Dla pilki (Fans) glowa jest samym obiektem; dla postaci - szukamy kosci.
            Transform head = isActor ? FindHead(actor.transform) : actor.transform;
            // A character with no matching bone gets no face; the one-time dump of its hierarchy
            // shows which bone names exist.
            if (head == null)
            {
                log.Warning("Postac '" + actor.name + "' - nie znaleziono kosci glowy (szukam nazwy z 'head').");
                if (!dumped)
                {
                    dumped = true;
                    Dump(actor.transform, log);
                }
                return null;
            }

            // Build must come first, because Measure, FitHead and Apply use root and the part
            // transforms. If Build throws, whatever was built is torn down and null is returned.
            FaceController fc = new FaceController(actor, head, isActor);
            try
            {
                fc.Build();
            }
            catch (Exception ex)
            {
                log.Error("Nie udalo sie zbudowac twarzy: " + ex);
                try { fc.Destroy(); } catch { }
                return null;
            }

            // Measurement failure is only a warning: the face keeps the 0.4 diameter and fits from
            // settings.
            try
            {
                fc.Measure(log);
            }
            catch (Exception ex)
            {
                log.Warning("Pomiar glowy/rak nie powiodl sie: " + ex.Message);
            }

            // Only characters are scanned by reflection. Plain objects still get emotes, laughs
            // and idle expressions.
            if (isActor)
            {
                try
                {
                    fc.Reflect(log);
                }
                catch (Exception ex)
                {
                    log.Warning("Nie udalo sie odczytac stanu postaci (twarz bedzie statyczna): " + ex.Message);
                }
            }

            log.Msg("Dodano twarz: " + actor.name + " -> " + Path(head));
            // If no earlier call has dumped, the hierarchy around this head is logged once.
            if (!dumped)
            {
                // Jednorazowy zrzut hierarchii na start.
                dumped = true;
                Dump(head, log);
            }
            return fc;
        }

        // ---------------------------------------------------------------
        void Build()
        {
            // The root is parented with worldPositionStays false, so it starts at the head's
            // origin; it copies the head's layer so the parts render with the character.
            root = new GameObject("GBFace");
            root.transform.SetParent(Head, false);
            root.layer = Head.gameObject.layer;

            Color cMouth = new Color(0.2f, 0.015f, 0.04f);
            Color cDark = new Color(0.02f, 0.02f, 0.02f);
            Color cTeeth = new Color(0.97f, 0.96f, 0.9f);
            Color cTongue = new Color(0.86f, 0.28f, 0.36f);

            // The last argument is the sorting order, so the mouth, tongue, teeth and dark lines
            // stack in that order where sorting applies; Apply also separates them in depth.
            mouth = Prim("Mouth", PrimitiveType.Sphere, cMouth, 0, out mouthR);
            tongue = Prim("Tongue", PrimitiveType.Sphere, cTongue, 1, out tongueR);
            teeth = Prim("Teeth", PrimitiveType.Cube, cTeeth, 2, out teethR);
            // 13 upper and 13 lower lip segments and 7 per brow are built, all in the dark colour
            // at sorting order 3.
            for (int i = 0; i < LipSegments; i++)
            {
                lipU[i] = Prim("LipU" + i, PrimitiveType.Sphere, cDark, 3, out _);
                lipL[i] = Prim("LipL" + i, PrimitiveType.Sphere, cDark, 3, out lipLR[i]);
            }
            for (int i = 0; i < BrowSegments; i++)
            {
                browLT[i] = Prim("BrowL" + i, PrimitiveType.Sphere, cDark, 3, out _);
                browRT[i] = Prim("BrowR" + i, PrimitiveType.Sphere, cDark, 3, out _);
            }
        }

        /// <summary>
        /// Creates one part as a child of root. The collider is removed at once so the part takes
        /// no part in physics. Shadows are off, and the colour goes through Colorize. Setting the
        /// sorting order is wrapped in try because not every renderer accepts it.
        /// </summary>
        Transform Prim(string name, PrimitiveType type, Color color, int order, out Renderer rend)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            Collider col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            go.transform.SetParent(root.transform, false);
            go.layer = root.layer;

            Renderer r = go.GetComponent<Renderer>();
            rend = r;
            if (r != null)
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                try { r.sortingOrder = order; } catch { }
                Colorize(r, color);
                // The material the part ends up using is recorded in mats so Destroy can remove
                // it.
                mats.Add(r.sharedMaterial);
            }
            return go.transform;
        }

        /// <summary>
        /// The shader lookup runs once for the whole process, and every later part reuses the
        /// result.
        /// </summary>
        static Shader cachedShader;
        static bool shaderSearched;
        static void Colorize(Renderer r, Color c)
        {
            Material mat;
            // The names are tried in order and the first shader found is kept. If none is found,
            // each part colours an instance of its own default material instead.
            if (!shaderSearched)
            {
                shaderSearched = true;
                string[] names = new string[] { "Unlit/Color", "Sprites/Default", "Standard", "Legacy Shaders/Diffuse" };
                foreach (string nm in names)
                {
                    Shader s = Shader.Find(nm);
                    if (s != null) { cachedShader = s; break; }
                }
                MelonLogger.Msg("[Faces] shader twarzy: "
                    + (cachedShader != null ? cachedShader.name : "(zaden nie znaleziony - uzywam domyslnego materialu)"));
            }
            if (cachedShader != null)
            {
                mat = new Material(cachedShader);
                mat.color = c;
                r.sharedMaterial = mat;
            }
            else
            {
                mat = r.material;
                mat.color = c;
            }
        }

        /// <summary>
        /// Breadth-first search from start, start included; returns the first transform with
        /// exactly this name, or null.
        /// </summary>
        static Transform FindByName(Transform start, string name)
        {
            Queue<Transform> q = new Queue<Transform>();
            q.Enqueue(start);
            while (q.Count > 0)
            {
                Transform t = q.Dequeue();
                if (t.name == name) return t;
                for (int i = 0; i < t.childCount; i++) q.Enqueue(t.GetChild(i));
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Pomiar wymiarow i polaczenie z logika postaci.
        // ---------------------------------------------------------------
        void Measure(MelonLogger.Instance log)
        {
            // srednica glowy = najwiekszy wymiar collidera glowy
            Collider hc = Head.GetComponent<Collider>();
            // Uses the collider's world bounds, so the diameter includes the head's scale. Values
            // outside 0.05 to 3 are ignored and 0.4 stays.
            if (hc != null)
            {
                Vector3 sz = hc.bounds.size;
                float d = Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z));
                if (d > 0.05f && d < 3f) headDiameter = d;
            }

            // A plain object needs only the diameter; the lookups below use names from the
            // character rig.
            if (!hasActorLogic) return;

            Transform act = Actor.transform;
            Transform chest = FindByName(act, "actor_chest_collider");
            Transform lh = FindByName(act, "actor_leftHand_collider");
            Transform rh = FindByName(act, "actor_rightHand_collider");

            if (chest != null) rbChest = chest.GetComponent<Rigidbody>();
            if (lh != null) rbL = lh.GetComponent<Rigidbody>();
            if (rh != null) rbR = rh.GetComponent<Rigidbody>();

            log.Msg("Srednica glowy: " + headDiameter.ToString("0.00")
                + ", rece: " + (rbL != null && rbR != null ? "ok" : "brak")
                + ", klatka: " + (rbChest != null ? "ok" : "brak"));

            // Calibrate runs only while no automatic orientation is stored and manual mode is off.
            // The first character that gets through it therefore sets the axes for every face.
            FindVoices(act, log);

            if (FaceMod.AutoFwd < 0 && !FaceMod.PManual.Value)
                Calibrate(act, log);
        }

        /// <summary>
        /// Walks the hierarchy breadth-first, stopping after 200 transforms.
        /// </summary>
        void FindVoices(Transform top, MelonLogger.Instance log)
        {
            try
            {
                Queue<Transform> q = new Queue<Transform>();
                q.Enqueue(top);
                int safety = 0;
                while (q.Count > 0 && safety < 200)
                {
                    Transform t = q.Dequeue();
                    safety++;
                    if (t.name.ToLowerInvariant().Contains("voice"))
                    {
                        AudioSource a = t.GetComponent<AudioSource>();
                        if (a != null) voices.Add(a);
                    }
                    for (int i = 0; i < t.childCount; i++) q.Enqueue(t.GetChild(i));
                }
                log.Msg("Zrodla glosu (AudioSource): " + voices.Count);
                // Once per process, it also logs the name of every AudioSource under the
                // character, visiting at most 300 transforms.
                if (!audioLogged)
                {
                    audioLogged = true;
                    List<string> all = new List<string>();
                    Queue<Transform> q2 = new Queue<Transform>();
                    q2.Enqueue(top);
                    int s2 = 0;
                    while (q2.Count > 0 && s2++ < 300)
                    {
                        Transform t = q2.Dequeue();
                        if (t.GetComponent<AudioSource>() != null) all.Add(t.name);
                        for (int i = 0; i < t.childCount; i++) q2.Enqueue(t.GetChild(i));
                    }
                    log.Msg("Wszystkie AudioSource w postaci: " + (all.Count > 0 ? string.Join(", ", all.ToArray()) : "(brak)"));
                }
            }
            catch (Exception ex)
            {
                log.Warning("Nie udalo sie znalezc zrodel glosu: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // Auto-kalibracja: z geometrii postaci wyznaczamy, ktora os kosci glowy jest
        // "na wprost od twarzy" i ktora "do gory", i je zapamietujemy.
        void Calibrate(Transform top, MelonLogger.Instance log)
        {
            // Picks which of the head bone's local axes point out of the face and up. The shoulder
            // line (left arm to right arm) and the spine (hips to head) span the body's front
            // plane, and their cross product is a normal to it.
            Transform la = FindByName(top, "actor_leftArm_collider");
            Transform ra = FindByName(top, "actor_rightArm_collider");
            Transform hips = FindByName(top, "actor_hips_collider");
            if (la == null || ra == null || hips == null)
            {
                log.Warning("Auto-orientacja: nie znaleziono kosci ramion/bioder.");
                return;
            }
            Vector3 lat = ra.position - la.position;
            Vector3 up = Head.position - hips.position;
            // When two bones are closer than 0.01 apart, the direction is undefined, so
            // calibration stops without storing anything.
            if (lat.magnitude < 0.01f || up.magnitude < 0.01f) return;
            lat.Normalize(); up.Normalize();
            Vector3 normal = Vector3.Cross(lat, up).normalized;

            // Each entry of FaceMod.Axes is turned into world space and scored by its dot product
            // with the normal; the best one becomes forward. Scores lie in -1..1, so -2 ensures
            // the first axis is taken.
            int bestFwd = 0; float bestFwdScore = -2f;
            for (int i = 0; i < FaceMod.Axes.Length; i++)
            {
                float s = Vector3.Dot(Head.TransformDirection(FaceMod.Axes[i]), normal);
                if (s > bestFwdScore) { bestFwdScore = s; bestFwd = i; }
            }
            int bestUp = 0; float bestUpScore = -2f;
            for (int i = 0; i < FaceMod.Axes.Length; i++)
            {
                // Axes are paired by index (0 with 1, 2 with 3, 4 with 5), and up is never taken
                // from forward's pair. For example, forward 3 rules out 2 and 3.
                if (i / 2 == bestFwd / 2) continue;
                float s = Vector3.Dot(Head.TransformDirection(FaceMod.Axes[i]), up);
                if (s > bestUpScore) { bestUpScore = s; bestUp = i; }
            }
            FaceMod.AutoFwd = bestFwd; FaceMod.AutoUp = bestUp;
            log.Msg("Auto-orientacja twarzy: przod=" + bestFwd + " (zgodnosc " + bestFwdScore.ToString("0.00")
                + "), gora=" + bestUp + " (zgodnosc " + bestUpScore.ToString("0.00")
                + "). Jesli twarz jest z tylu glowy, nacisnij F6.");
        }

        /// <summary>
        /// The state member is chosen in this order: a field named actorState in any case, then a
        /// readable non-indexed property of that name, then the first enum property whose name
        /// contains "state", then the first enum field with "state".
        /// </summary>
        void Reflect(MelonLogger.Instance log)
        {
            Type t = Actor.GetType();
            List<string> all = new List<string>();
            BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // The field loop has no break, so if several fields match ignoring case, the last one
            // wins.
            foreach (FieldInfo f in t.GetFields(bf))
                if (string.Equals(f.Name, "actorState", StringComparison.OrdinalIgnoreCase)) stateMember = f;
            foreach (PropertyInfo p in t.GetProperties(bf))
                if (stateMember == null && p.CanRead && p.GetIndexParameters().Length == 0 && string.Equals(p.Name, "actorState", StringComparison.OrdinalIgnoreCase)) stateMember = p;
            if (stateMember == null)
            {
                foreach (PropertyInfo p in t.GetProperties(bf))
                    if (p.CanRead && p.GetIndexParameters().Length == 0 && p.PropertyType.IsEnum && p.Name.ToLowerInvariant().Contains("state")) { stateMember = p; break; }
            }
            if (stateMember == null)
            {
                foreach (FieldInfo f in t.GetFields(bf))
                    if (f.FieldType.IsEnum && f.Name.ToLowerInvariant().Contains("state")) { stateMember = f; break; }
            }

            // Every bool field and every readable non-indexed bool property goes through
            // ClassifyFlag and is also collected for the log.
            foreach (FieldInfo f in t.GetFields(bf))
                if (f.FieldType == typeof(bool)) { ClassifyFlag(f, f.Name); all.Add(f.Name); }
            foreach (PropertyInfo p in t.GetProperties(bf))
                if (p.PropertyType == typeof(bool) && p.CanRead && p.GetIndexParameters().Length == 0) { ClassifyFlag(p, p.Name); all.Add(p.Name); }

            log.Msg("Stan postaci: " + (stateMember != null ? stateMember.Name : "(nie znaleziono)")
                + ", flagi gniewu: " + angerFlags.Count + ", flagi wysilku: " + strainFlags.Count);

            // Everything below is diagnostic logging, done once per process: enum members, state
            // values, type names from the character's assembly and members of two named types,
            // each list capped in length.
            if (!membersLogged)
            {
                membersLogged = true;
                List<string> enums = new List<string>();
                foreach (PropertyInfo p in t.GetProperties(bf))
                    if (p.PropertyType.IsEnum) enums.Add(p.Name + ":" + p.PropertyType.Name);
                log.Msg("Czlonki enum: " + string.Join(", ", enums.ToArray()));

                // Wartosci stanu (znajdujemy gdzie postac lezy / biega)
                try
                {
                    if (stateMember != null)
                    {
                        Type et = stateMember is PropertyInfo ? ((PropertyInfo)stateMember).PropertyType : ((FieldInfo)stateMember).FieldType;
                        log.Msg("Wartosci " + et.Name + ": " + string.Join(", ", Enum.GetNames(et)));
                    }

                    // Typy zwiazane z walka
                    List<string> fight = new List<string>();
                    // Stops scanning after 40 matching type names.
                    foreach (Type ty in t.Assembly.GetTypes())
                    {
                        string nl = ty.Name.ToLowerInvariant();
                        if (nl.Contains("punch") || nl.Contains("grab") || nl.Contains("fight")
                            || nl.Contains("attack") || nl.Contains("hit") || nl.Contains("knock") || nl.Contains("damage"))
                            fight.Add(ty.Name);
                        if (fight.Count >= 40) break;
                    }
                    log.Msg("Typy zwiazane z walka: " + string.Join(", ", fight.ToArray()));
                    List<string> fc = new List<string>();
                    foreach (PropertyInfo p in t.GetProperties(bf))
                        if (p.PropertyType.Namespace != null && p.PropertyType.Namespace.Contains("Femur"))
                            fc.Add(p.Name + ":" + p.PropertyType.Name);
                    if (fc.Count > 60) fc.RemoveRange(60, fc.Count - 60);
                    log.Msg("Skladniki postaci: " + string.Join(", ", fc.ToArray()));
                    DumpMembers(t.Assembly, "Grab", log);
                    DumpMembers(t.Assembly, "StatusHandeler", log);
                }
                catch (Exception ex) { log.Warning("Dodatkowy zrzut typow nie powiodl sie: " + ex.Message); }

                if (all.Count > 80) all.RemoveRange(80, all.Count - 80);
                log.Msg("Czlonki bool: " + string.Join(", ", all.ToArray()));
            }
        }

        /// <summary>
        /// Logs the instance fields and properties declared directly on the first type in the
        /// assembly with exactly this short name, capped at 70 entries.
        /// </summary>
        static void DumpMembers(Assembly asm, string typeName, MelonLogger.Instance log)
        {
            try
            {
                Type target = null;
                foreach (Type ty in asm.GetTypes()) if (ty.Name == typeName) { target = ty; break; }
                if (target == null) { log.Msg("Czlonki " + typeName + ": (nie znaleziono typu)"); return; }
                List<string> names = new List<string>();
                foreach (FieldInfo f in target.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    names.Add(f.Name + ":" + f.FieldType.Name);
                foreach (PropertyInfo p in target.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    names.Add(p.Name + ":" + p.PropertyType.Name);
                if (names.Count > 70) names.RemoveRange(70, names.Count - 70);
                log.Msg("Czlonki " + typeName + ": " + string.Join(", ", names.ToArray()));
            }
            catch (Exception ex) { log.Warning("Zrzut " + typeName + " nie powiodl sie: " + ex.Message); }
        }

        /// <summary>
        /// Attack words are checked first, so a name matching both groups counts only as anger;
        /// names matching neither group are ignored.
        /// </summary>
        void ClassifyFlag(MemberInfo m, string name)
        {
            string n = name.ToLowerInvariant();
            if (n.Contains("punch") || n.Contains("attack") || n.Contains("fight") || n.Contains("kick"))
                angerFlags.Add(m);
            else if (n.Contains("grab") || n.Contains("hold") || n.Contains("carry") || n.Contains("climb"))
                strainFlags.Add(m);
        }

        /// <summary>
        /// Returns the member's value on o. It returns null if m is neither a field nor a property,
        /// or if reading throws.
        /// </summary>
        static object Read(MemberInfo m, object o)
        {
            try
            {
                FieldInfo f = m as FieldInfo; if (f != null) return f.GetValue(o);
                PropertyInfo p = m as PropertyInfo; if (p != null) return p.GetValue(o, null);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// True as soon as one member reads as boolean true; null and non-bool values count as
        /// false.
        /// </summary>
        static bool AnyTrue(List<MemberInfo> list, object o)
        {
            foreach (MemberInfo m in list)
            {
                object v = Read(m, o);
                if (v is bool && (bool)v) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------

        public bool IsAlive()
        {
            // Uses Unity's equality, so a destroyed actor, head or root counts as null and the
            // caller can drop the face.
            return Actor != null && Head != null && root != null;
        }

        /// <summary>
        /// Destroying root removes every part with it; the materials are separate objects, so they
        /// are destroyed one by one.
        /// </summary>
        public void Destroy()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            foreach (Material m in mats) UnityEngine.Object.Destroy(m);
        }

        /// <summary>
        /// True if any stored voice source is playing; sources that are gone or throw are skipped.
        /// </summary>
        bool IsTalking()
        {
            for (int i = 0; i < voices.Count; i++)
            {
                try
                {
                    AudioSource a = voices[i];
                    if (a != null && a.isPlaying) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Target expression for one frame. Fields left at zero mean neutral; rate sets how fast
        /// Tick eases toward the target.
        /// </summary>
        internal struct Pose
        {
            public float open, smile, angry, raiseL, raiseR, wide, pucker, skew, tongue, wob, rate;
        }

        /// <summary>
        /// Display names in the same order as the ids handled by EmotePose, so EmoteNames[i]
        /// describes case i.
        /// </summary>
        internal static readonly string[] EmoteNames = new string[]
        { "Grin", "Laugh", "Sad", "Angry", "Surprised", "Kiss", "Tongue out", "Smirk", "Yawn", "Scream", "Whistle", "Dizzy", "Evil grin", "Chew", "Wink", "Sob" };

        // ---------------------------------------------------------------
        // Dodatkowa mimika (dowolny emotikon). id: 0 grin,1 laugh,2 sad,3 angry,4 surprised,5 kiss,6 tongue,7 smirk,8 yawn,9 scream,10 whistle,11 dizzy,12 evil,13 chew,14 wink,15 sob
        // t = czas od startu mimiki, tm = czas globalny, sd = ziarno. Ustawia tylko cel (Pose).
        internal static void EmotePose(int id, float t, float tm, float sd, ref Pose p)
        {
            // sqz is a fast pulse between 0 and 1 used by the laugh. Ids outside 0..15 leave the
            // pose unchanged.
            float sqz = Mathf.Abs(Mathf.Sin(tm * 13f + sd));
            switch (id)
            {
                case 0:   // szeroki usmiech, lekko otwarte usta, uniesione brwi
                    p.smile = 1f; p.wide = 1f; p.open = 0.22f; p.raiseL = 0.3f; p.raiseR = 0.3f; break;
                case 1:   // smiech w kaskadzie: drgajace usta, brwi w gore
                    p.open = 0.45f + 0.4f * sqz; p.smile = 1f; p.wide = 1f; p.raiseL = 0.5f; p.raiseR = 0.5f; p.rate = 24f; break;
                case 2:   // smutek: zdziwione brwi, opadajace kaciki, drzenie
                    p.smile = -1f; p.angry = -1f; p.raiseL = 0.2f; p.raiseR = 0.2f; p.open = 0.06f; p.wob = 0.3f; break;
                case 3:   // zlosc: opadniete brwi, zacisniete zeby
                    p.open = 0.2f; p.smile = -0.9f; p.angry = 1f; p.rate = 22f; break;
                case 4:   // zaskoczenie: wielkie oczy (brwi w gore), otwarte usta
                    p.pucker = 1f; p.open = 0.65f; p.raiseL = 1f; p.raiseR = 1f; p.rate = 26f; break;
                case 5:   // calus: zaokraglone usta dziubkiem
                    p.pucker = 1f; p.open = 0.12f; p.smile = 0.2f; p.raiseL = 0.5f; p.raiseR = 0.5f; break;
                case 6:   // jezyk: usmiech, jezyk na wierzchu
                    p.smile = 0.7f; p.wide = 0.4f; p.open = 0.12f; p.tongue = 0.75f + 0.25f * Mathf.Sin(tm * 8f); p.raiseL = 0.8f; p.raiseR = 0.2f; break;
                case 7:   // zaczepka: krzywy, szelmowski usmiech
                    p.smile = 0.8f; p.skew = 1f; p.raiseR = 0.9f; p.angry = 0.25f; break;
                case 8:   // ziewanie: otwarte usta, brwi w gore
                    // The yawn follows half a sine over 2.5 s: y rises from 0 to 1 at t = 1.25 s
                    // and falls back to 0 at 2.5 s. After that it stays 0, so the mouth closes
                    // even if the emote lasts longer.
                    float y = Mathf.Sin(Mathf.Clamp(t / 2.5f, 0f, 1f) * 3.14159f);
                    p.open = 0.95f * y; p.smile = 0.3f - 0.6f * y; p.angry = -0.4f * y; p.raiseL = 0.6f * y; p.raiseR = 0.6f * y; p.rate = 8f; break;
                case 9:   // wrzask: otwarte usta, wysoko brwi, drgania
                    p.open = 0.95f; p.smile = -0.5f; p.raiseL = 1f; p.raiseR = 1f; p.wob = 0.5f; p.rate = 30f; break;
                case 10:  // gwizdanie: zwezone usta, drgajace brwi
                    p.pucker = 1f; p.open = 0.10f + 0.06f * Mathf.Sin(tm * 6f);
                    p.raiseL = 0.3f + 0.2f * Mathf.Sin(tm * 3f); p.raiseR = p.raiseL; break;
                case 11:  // oszolomienie: krzywe usta, jezyk na wierzchu
                    p.open = 0.35f + 0.2f * Mathf.Sin(tm * 3f); p.smile = 0.6f * Mathf.Sin(tm * 2.3f);
                    p.skew = Mathf.Sin(tm * 1.7f); p.raiseL = 0.5f + 0.5f * Mathf.Sin(tm * 2.1f);
                    p.raiseR = 0.5f + 0.5f * Mathf.Sin(tm * 2.1f + 3.1f); p.tongue = 0.5f; p.wob = 0.4f; break;
                case 12:  // zlowieszczy usmiech: szeroki, ale brwi w dol
                    p.smile = 1f; p.wide = 1f; p.angry = 1f; p.open = 0.15f; p.skew = 0.4f; break;
                case 13:  // zucie: ruch zuchwy
                    p.open = 0.12f + 0.2f * Mathf.Abs(Mathf.Sin(tm * 7f)); p.smile = 0.2f; p.raiseL = 0.2f; p.raiseR = 0.2f; p.rate = 20f; break;
                case 14:  // mrugniecie: jedna brew w dol, druga w gore, usmiech
                    p.smile = 0.9f; p.skew = -0.5f; p.raiseL = -0.8f; p.raiseR = 0.6f; break;
                case 15:  // szloch: drgajace usta, smutne brwi
                    p.open = 0.3f + 0.25f * Mathf.Abs(Mathf.Sin(tm * 9f)); p.smile = -1f; p.angry = -1f;
                    p.raiseL = 0.4f; p.raiseR = 0.4f; p.wob = 0.6f; p.rate = 18f; break;
            }
        }

        /// <summary>
        /// Starts a manual emote. With seconds of zero or less, Tick never clears it, and it stays
        /// until the next call.
        /// </summary>
        public void StartEmote(int id, float seconds)
        {
            Emote = id;
            EmoteLeft = seconds;
            emoteT = 0f;
        }

        /// <summary>
        /// Advances this face by one frame; returns true only on the frame the character first
        /// becomes knocked out.
        /// </summary>
        public bool Tick(float dt)
        {
            time += dt;
            if (Laugh > 0f) Laugh -= dt;

            // Emote and laugh timers keep running even while faces are disabled below.
            if (EmoteLeft > 0f)
            {
                EmoteLeft -= dt;
                emoteT += dt;
                if (EmoteLeft <= 0f) Emote = -1;
            }

            // While disabled, the face is hidden and nothing else is updated, so wasKnocked and
            // the smoothed values keep their last state.
            if (!FaceMod.PEnabled.Value)
            {
                SetVisible(false);
                return false;
            }
            SetVisible(true);

            // Refits to the head mesh once per change of FaceMod.FitVersion. If the fit fails, it
            // is logged and the face keeps the sphere that FitHead set before failing.
            if (fitVer != FaceMod.FitVersion)
            {
                fitVer = FaceMod.FitVersion;
                try { FitHead(); }
                catch (Exception ex) { MelonLogger.Msg("[Faces] dopasowanie do glowy nie powiodlo sie: " + ex.Message); }
            }

            // Stan postaci (bieg, skok, walka...) sterujemy mimika
            string st = "";
            // Without a state member, st stays empty, so no state-based expression is ever chosen.
            if (hasActorLogic && stateMember != null)
            {
                object sv = Read(stateMember, Actor);
                if (sv != null) st = sv.ToString().ToLowerInvariant();
            }
            // Take-off and landing come from changes in the state text: leaving a jump or fall
            // state resets sinceLanding, and entering one resets airTime.
            if (st != lastState)
            {
                if (stateLogCount < 30) { stateLogCount++; MelonLogger.Msg("[Faces] stan postaci: '" + lastState + "' -> '" + st + "'"); }
                bool wasAir = lastState.Contains("jump") || lastState.Contains("fall");
                bool isAir = st.Contains("jump") || st.Contains("fall");
                if (wasAir && !isAir) sinceLanding = 0f;       // wlasnie wyladowal
                if (isAir && !wasAir) airTime = 0f;            // wlasnie wybil sie / spadl
                lastState = st;
            }
            sinceLanding += dt;
            // State words are matched as substrings of the lower-cased enum name. For example, a
            // state "Dead" sets both dead and knocked.
            bool dead = st.Contains("dead");
            // Bezprzytomnosc / nokaut / smierc
            bool knocked = st.Contains("unconscious") || dead || st.Contains("knock") || st == "ko";
            bool fall = st.Contains("fall") || st.Contains("ragdoll");
            bool jumping = st.Contains("jump");
            bool climb = st.Contains("climb");
            bool swim = st.Contains("swim");
            bool drive = st.Contains("driv");
            bool run = st.Contains("run");
            bool inAir = fall || jumping;
            if (inAir) airTime += dt;

            // Predkosc klatki - do luzowania mimiki przy szybkim ruchu
            float spd = 0f;
            // Uses horizontal chest speed only, so falling does not count toward running speed.
            if (rbChest != null)
            {
                Vector3 rv = rbChest.velocity;
                spd = new Vector3(rv.x, 0f, rv.z).magnitude;
            }

            // Wstrzas - nagla zmiana predkosci klatki (uderzenie / uderzenie o cos)
            if (rbChest != null)
            {
                Vector3 vv = rbChest.velocity;
                // Jolt check: the change in chest velocity divided by dt gives an acceleration. It
                // is skipped on the first frame, when dt is tiny enough to blow up the division,
                // and while knocked out.
                if (hasPrevVel && dt > 0.0005f && !knocked)
                {
                    float accel = (vv - prevVel).magnitude / dt;
                    float thr = FaceMod.PHitThr.Value;
                    if (accel > thr)
                    {
                        // pw grows from 0 at the threshold to 1 at three times the threshold.
                        // Example: with threshold 100 and acceleration 200, pw is 0.5. A normal
                        // hit then targets 0.8 and holds for 0.475 s; a landing within 0.3 s
                        // targets 0.475 and holds for 0.395 s.
                        float pw = Mathf.Clamp((accel - thr) / (thr * 2f), 0f, 1f);
                        bool landingHit = sinceLanding < 0.3f;     // uderzenie o ziemie przy ladowaniu (lekki wstrzas, nie pelny szok)
                        float target = landingHit ? (0.35f + 0.25f * pw) : (0.6f + 0.4f * pw);
                        // A new hit replaces hurtPower only if the previous hurt has ended or the
                        // new target is stronger. The hold time is only ever extended, never
                        // shortened.
                        if (hurtHold <= 0f || target > hurtPower) hurtPower = target;
                        hurtHold = Mathf.Max(hurtHold, (landingHit ? 0.22f : 0.3f) + 0.35f * pw);
                        if (hurtLogCount < 12) { hurtLogCount++; MelonLogger.Msg("[Faces] uderzenie/wstrzas: przyspieszenie " + accel.ToString("0") + " (prog " + thr.ToString("0") + ")" + (landingHit ? " [ladowanie]" : "")); }
                    }
                }
                prevVel = vv;
                hasPrevVel = true;
            }

            // Gniew od ciosow: predkosc rak wzgledem klatki (niezalezna od flag bool)
            if (rbChest != null && (rbL != null || rbR != null))
            {
                // If either hand moves faster than the punch threshold relative to the chest,
                // anger is held for 0.5 s. This is not checked while knocked out or in the air.
                if (!knocked && !inAir && !jumping)
                {
                    Vector3 cv = rbChest.velocity;
                    float h = 0f;
                    if (rbL != null) h = Mathf.Max(h, (rbL.velocity - cv).magnitude);
                    if (rbR != null) h = Mathf.Max(h, (rbR.velocity - cv).magnitude);
                    if (h > FaceMod.PPunchThr.Value) punchHold = 0.5f;
                }
            }
            if (punchHold > 0f) punchHold -= dt;

            // hurting is sampled before hurtHold is reduced, so a hold set this frame shows at
            // least once.
            bool angerFlag = hasActorLogic && !knocked && (AnyTrue(angerFlags, Actor) || punchHold > 0f);
            bool hurting = hurtHold > 0f && !dead;     // reakcja na otrzymane uderzenie
            if (hurtHold > 0f) hurtHold -= dt;
            bool strain = hasActorLogic && AnyTrue(strainFlags, Actor);
            bool talking = IsTalking();

            // Chwilowa mimika w spoczynku (rzadko, plynnie wchodzi i schodzi)
            bool doingSomething = Emote >= 0 || knocked || hurting || angerFlag || talking || Laugh > 0f
                || jumping || fall || climb || swim || drive || run || strain;
            // An idle expression runs only while nothing above applies, and any activity cancels
            // it at once. When idle, the wait counts down; then a random IdleSet id plays for 0.9
            // to 2.0 s (2.6 s for the yawn), and the next wait is 2.5 to 6.5 s.
            if (!doingSomething)
            {
                if (idleLeft > 0f)
                {
                    idleLeft -= dt; idleT += dt;
                }
                else
                {
                    idleWait -= dt;
                    if (idleWait <= 0f)
                    {
                        idleKind = IdleSet[UnityEngine.Random.Range(0, IdleSet.Length)];
                        idleLeft = idleKind == 8 ? 2.6f : (0.9f + UnityEngine.Random.value * 1.1f);
                        idleT = 0f;
                        idleWait = 2.5f + UnityEngine.Random.value * 4f;
                    }
                }
            }
            else idleLeft = 0f;

            // noise is Perlin noise in 0..1, and breath is a slow sine in 0..1; both are offset by
            // seed.
            float noise = Mathf.PerlinNoise(time * 9f, seed);
            float breath = 0.5f + 0.5f * Mathf.Sin(time * 1.7f + seed);

            // Wybor celu (priorytet malejacy)
            Pose P = new Pose();
            // Neutral defaults: a slight smile that breathes between 0.3 and 0.4. Each branch
            // below overwrites only the fields it sets.
            P.rate = 14f;            // domyslna plynnosc przejsc
            P.smile = 0.3f + 0.1f * breath;     // domyslnie lekki, naturalny usmiech

            // Exactly one branch sets the target, in falling priority: manual emote, dead, knocked
            // out, hurt, anger, laugh, talking, fall, jump, climb or strain, swim, drive, run,
            // then idle expression.
            if (Emote >= 0)
            {
                EmotePose(Emote, emoteT, time, seed, ref P);   // reczna mimika ma pierwszenstwo
            }
            else if (dead)
            {
                P.open = 0.3f;
                P.smile = -0.6f; P.angry = -0.5f; P.raiseL = -0.3f; P.raiseR = -0.3f;
                P.tongue = 0.9f;                    // nieruchomy jezyk
            }
            else if (knocked)
            {
                EmotePose(11, time, time, seed, ref P);   // oszolomienie (jezyk + drganie)
                P.open = Mathf.Max(P.open, 0.45f + 0.1f * Mathf.Sin(time * 2.2f + seed));   // dyszenie
            }
            else if (hurting)
            {
                P.open = 0.5f + 0.45f * hurtPower;
                P.smile = -0.8f; P.angry = -0.6f; P.raiseL = 1f; P.raiseR = 1f; P.wob = 0.3f * hurtPower;
                P.rate = 30f;           // silne trafienie = szybka reakcja ust
            }
            else if (angerFlag)
            {
                EmotePose(3, time, time, seed, ref P);    // zlosc
            }
            else if (Laugh > 0f)
            {
                EmotePose(1, time, time, seed, ref P);    // smiech
            }
            else if (talking)
            {
                P.open = 0.15f + 0.65f * Mathf.Abs(Mathf.Sin(time * 11f + seed + noise * 4f));
                P.smile = 0.15f; P.raiseL = 0.2f + 0.4f * noise; P.raiseR = P.raiseL;
                P.rate = 26f;           // rozmowa = szybsze ruchy ust
            }
            else if (fall)
            {
                // A fall that began less than 0.25 s ago shows surprise; a longer fall shows the
                // scream.
                if (airTime < 0.25f) EmotePose(4, time, time, seed, ref P);   // zaskoczenie (krotko po wyskoku)
                else EmotePose(9, time, time, seed, ref P);                   // wrzask (spadanie)
            }
            else if (jumping) { P.open = 0.75f; P.smile = 0.5f; P.wide = 0.6f; P.raiseL = 0.9f; P.raiseR = 0.9f; P.rate = 20f; }
            else if (climb || strain) { P.open = 0.12f; P.smile = -0.7f; P.angry = 0.7f; P.wob = 0.15f; }   // wysilek: zacisniete usta, zmarszczone brwi
            else if (swim) { P.pucker = 1f; P.open = 0.3f + 0.15f * Mathf.Abs(Mathf.Sin(time * 5f)); P.raiseL = 0.4f; P.raiseR = 0.4f; }
            else if (drive) { P.smile = 0.9f; P.wide = 0.8f; }
            else if (run)
            {
                // w scales the mouth flap with horizontal speed, clamped to 0.4..1. At speed 2, w
                // is 0.5, the flap reaches 0.11 and its phase runs at 10 radians per second. Above
                // speed 5.5 the face turns slightly grim.
                float w = Mathf.Clamp(spd / 4f, 0.4f, 1f);
                P.open = 0.1f + 0.22f * w * Mathf.Abs(Mathf.Sin(time * (7f + spd * 1.5f) + seed));
                P.smile = 0.45f; P.wide = 0.3f; P.raiseL = 0.15f; P.raiseR = 0.15f;
                if (spd > 5.5f) { P.angry = 0.3f; P.smile = 0.2f; }
            }
            else if (idleLeft > 0f) EmotePose(idleKind, idleT, time, seed, ref P);  // chwilowa mimika

            // Miekkie przejscie miedzy mimikami (p.rate = szybkosc:
            // 14 = lagodny ruch, wyzsza = szybciej przy waznych zdarzeniach)
            {
                // Frame-rate independent easing: each frame closes the fraction k = 1 -
                // e^(-rate·dt) of the gap. With dt = 1/60, k is about 0.21 at rate 14 and about
                // 0.39 at rate 30.
                float k = 1f - Mathf.Exp(-P.rate * dt);
                open = Mathf.Lerp(open, P.open, k);
                smile = Mathf.Lerp(smile, P.smile, k);
                angry = Mathf.Lerp(angry, P.angry, k);
                raiseL = Mathf.Lerp(raiseL, P.raiseL, k);
                raiseR = Mathf.Lerp(raiseR, P.raiseR, k);
                wide = Mathf.Lerp(wide, P.wide, k);
                pucker = Mathf.Lerp(pucker, P.pucker, k);
                skew = Mathf.Lerp(skew, P.skew, k);
                tongueOut = Mathf.Lerp(tongueOut, P.tongue, k);
                wob = Mathf.Lerp(wob, P.wob, k);
            }

            Apply();

            // Detects the rising edge of knocked, so the caller gets true once per knockout.
            bool fell = knocked && !wasKnocked;     // poczatek nokautu
            wasKnocked = knocked;
            return fell;
        }

        // Ustawia orientacje i skale korzenia twarzy wzgledem kosci glowy.
        void PlaceRoot()
        {
            // Orients the root from the effective forward and up axis indices, each clamped to
            // 0..5.
            int f = Mathf.Clamp(FaceMod.EffFwd, 0, 5), u = Mathf.Clamp(FaceMod.EffUp, 0, 5);
            // If both indices fall in the same pair, up would be parallel to forward, so up moves
            // to the next pair. For example, forward 4 gives up 0.
            if (u / 2 == f / 2) u = (f + 2) % 6;
            // Scale is divided by the head's lossy x scale, so the root's world size comes out
            // near headDiameter and one face unit spans about one head diameter. Example: diameter
            // 0.4 and head scale 2 give a local scale of 0.2.
            float s = Mathf.Max(0.0001f, Head.lossyScale.x);
            root.transform.localRotation = Quaternion.LookRotation(FaceMod.Axes[f], FaceMod.Axes[u]);
            root.transform.localScale = Vector3.one * (headDiameter / s);
            root.transform.localPosition = Vector3.zero;
        }

        // Dopasowanie twarzy do ksztaltu siatki glowy (srodek, promien i mapa wysokosci).
        void FitHead()
        {
            // Resets to the sphere from settings first, so every early return leaves a usable
            // fallback.
            hasMap = false;
            fitCx = 0f; fitCy = FaceMod.PCenterY.Value; fitCz = FaceMod.PCenterZ.Value; fitR = FaceMod.PRadius.Value;

            if (!hasActorLogic || root == null) return;
            // The root's placement must be current before vertices are converted into face units.
            PlaceRoot();

            Transform hm = FindByName(Actor.transform, "actor_head_skinnedMesh");
            if (hm == null)
            {
                MelonLogger.Msg("[Faces] brak siatki glowy (actor_head_skinnedMesh) - uzywam kuli domyslnej.");
                return;
            }
            SkinnedMeshRenderer sr = hm.GetComponent<SkinnedMeshRenderer>();
            if (sr == null)
            {
                MelonLogger.Msg("[Faces] siatka glowy nie jest SkinnedMeshRenderer - uzywam kuli domyslnej.");
                return;
            }

            List<Vector3> verts = new List<Vector3>();
            Mesh baked = new Mesh();
            try
            {
                sr.BakeMesh(baked);
                // Bakes the skinned mesh's current pose and reads its vertices property through
                // reflection, unboxing each element as a Vector3. The temporary mesh is destroyed
                // even if reading throws.
                System.Collections.IEnumerable list = baked.GetType().GetProperty("vertices").GetValue(baked, null) as System.Collections.IEnumerable;
                if (list != null) foreach (object v in list) verts.Add((Vector3)v);
            }
            finally { UnityEngine.Object.Destroy(baked); }
            if (verts.Count < 20) { MelonLogger.Msg("[Faces] za malo wierzcholkow glowy (" + verts.Count + ") - uzywam kuli domyslnej."); return; }

            Transform st = sr.transform;
            Vector3 hp = st.position;
            Quaternion hr = st.rotation;
            Vector3 boundsCenter = root.transform.InverseTransformPoint(sr.bounds.center);   // srodek bryly siatki w ukladzie twarzy
            List<Vector3> pts = null;
            float bestScore = 1e9f;
            string bestMode = "";
            // Tries two ways of bringing vertices into world space: mode 0 uses only the
            // renderer's position and rotation, and mode 1 uses the full transform including
            // scale. Each result is converted to face units, and its box is compared with the
            // renderer's bounds.
            for (int mode = 0; mode < 2; mode++)
            {
                List<Vector3> cand = new List<Vector3>(verts.Count);
                Vector3 amin = new Vector3(1e9f, 1e9f, 1e9f), amax = new Vector3(-1e9f, -1e9f, -1e9f);
                for (int i = 0; i < verts.Count; i++)
                {
                    Vector3 wp = mode == 0 ? hp + hr * verts[i] : st.TransformPoint(verts[i]);
                    Vector3 lp = root.transform.InverseTransformPoint(wp);
                    cand.Add(lp);
                    amin = new Vector3(Mathf.Min(amin.x, lp.x), Mathf.Min(amin.y, lp.y), Mathf.Min(amin.z, lp.z));
                    amax = new Vector3(Mathf.Max(amax.x, lp.x), Mathf.Max(amax.y, lp.y), Mathf.Max(amax.z, lp.z));
                }
                Vector3 ac = (amin + amax) * 0.5f;
                // ar is the mean of the half-width and half-height; a head about one face unit
                // across gives roughly 0.5. The score prefers a box centred on the bounds centre
                // with ar near 0.55.
                float ar = (amax.x - amin.x + (amax.y - amin.y)) * 0.25f;
                float score = (ac - boundsCenter).magnitude + Mathf.Abs(ar - 0.55f);
                // A candidate is accepted only if ar lies between 0.30 and 0.95 and its centre is
                // within 0.45 of the bounds centre. If neither mode passes, the sphere stays.
                if (ar > 0.30f && ar < 0.95f && (ac - boundsCenter).magnitude < 0.45f && score < bestScore)
                {
                    bestScore = score; pts = cand; bestMode = mode == 0 ? "bez skali" : "ze skala";
                }
            }
            if (pts == null) { MelonLogger.Msg("[Faces] ksztalt glowy z siatki nieprawdopodobny (" + verts.Count + " wierzcholkow) - uzywam kuli domyslnej."); return; }

            Vector3 lo = new Vector3(1e9f, 1e9f, 1e9f), hi = new Vector3(-1e9f, -1e9f, -1e9f);
            foreach (Vector3 p in pts) { lo = new Vector3(Mathf.Min(lo.x, p.x), Mathf.Min(lo.y, p.y), Mathf.Min(lo.z, p.z)); hi = new Vector3(Mathf.Max(hi.x, p.x), Mathf.Max(hi.y, p.y), Mathf.Max(hi.z, p.z)); }
            // The fitted sphere takes the box centre in x and y and the mean half-extent as its
            // radius. Because fitCz + fitR equals hi.z, its front touches the most forward vertex.
            fitCx = (lo.x + hi.x) * 0.5f; fitCy = (lo.y + hi.y) * 0.5f;
            fitR = (hi.x - lo.x + (hi.y - lo.y)) * 0.25f;      // sr. poziome i pionowe polos
            fitCz = hi.z - fitR;                               // przod kuli na najbardziej wysunietym punkcie

            // Each cell keeps the largest z, the front-most surface, among the vertices that fall
            // inside it; cells with no vertex stay NaN.
            hmap = new float[HN, HN];
            for (int i = 0; i < HN; i++) for (int j = 0; j < HN; j++) hmap[i, j] = float.NaN;
            mapX0 = fitCx - HN * HCell * 0.5f;                 // mapa wysrodkowana na glowie
            mapY0 = fitCy - HN * HCell * 0.5f;
            foreach (Vector3 p in pts)
            {
                // Cell indices come from truncation; points outside the 46 by 46 grid are dropped.
                int a = (int)((p.x - mapX0) / HCell), b = (int)((p.y - mapY0) / HCell);
                if (a >= 0 && b >= 0 && a < HN && b < HN)
                {
                    if (float.IsNaN(hmap[a, b]) || p.z > hmap[a, b]) hmap[a, b] = p.z;   // najbardziej wysuniety punkt w kazdej komorce
                }
            }
            // Wypelnij luki w mapie (komory bez punktu siatki), usredniajac sasiadow.
            for (int pass = 0; pass < 4; pass++)
            {
                // Four passes fill empty inner cells with the mean of their filled neighbours, if
                // there are at least 3. Each pass reads a copy, so a gap closes by one ring per
                // pass. Border cells are never filled.
                float[,] src = (float[,])hmap.Clone();
                for (int i = 1; i < HN - 1; i++)
                    for (int j = 1; j < HN - 1; j++)
                    {
                        if (float.IsNaN(src[i, j]))
                        {
                            float s = 0f; int n = 0;
                            for (int di = -1; di <= 1; di++)
                                for (int dj = -1; dj <= 1; dj++)
                                {
                                    float v = src[i + di, j + dj];
                                    if (!float.IsNaN(v)) { s += v; n++; }
                                }
                            if (n >= 3) { hmap[i, j] = s / n; }
                        }
                    }
            }
            hasMap = true;

            // The post-increment counts every successful fit, but only the first four are logged.
            if (fitLogCount++ < 4)
                MelonLogger.Msg("[Faces] dopasowanie glowy (" + bestMode + ", " + pts.Count + " wierzcholkow): srodek (x="
                    + fitCx.ToString("0.00") + ", y=" + fitCy.ToString("0.00") + ", z=" + fitCz.ToString("0.00")
                    + "), promien " + fitR.ToString("0.00") + " jednostki twarzy");
        }

        // -----------------------------------------------------------------
        // Wysokosc powierzchni glowy (z) w punkcie twarzy (x, y).
        float SurfaceZ(float ax, float ay)
        {
            // Samples are taken at cell centres, hence the -0.5. For ax equal to fitCx, fx = 0.92
            // / 0.04 - 0.5 = 22.5, which gives cell 22 with weight 0.5 toward cell 23. Bilinear
            // blending needs all four cells filled; otherwise the sphere is used.
            if (hasMap)
            {
                float fx = (ax - mapX0) / HCell - 0.5f, fy = (ay - mapY0) / HCell - 0.5f;
                int a = (int)Mathf.Floor(fx), b = (int)Mathf.Floor(fy);
                if (a >= 0 && b >= 0 && a < HN - 1 && b < HN - 1)
                {
                    float v00 = hmap[a, b], v10 = hmap[a + 1, b], v01 = hmap[a, b + 1], v11 = hmap[a + 1, b + 1];
                    if (!float.IsNaN(v00) && !float.IsNaN(v10) && !float.IsNaN(v01) && !float.IsNaN(v11))
                    {
                        float wx = fx - a, wy = fy - b;
                        return Mathf.Lerp(Mathf.Lerp(v00, v10, wx), Mathf.Lerp(v01, v11, wx), wy);
                    }
                }
            }
            // Zapasowo: kula.
            float dx = ax - fitCx, dy = ay - fitCy;
            // Outside the sphere's outline, the squared distance is capped at 95 % of R². This
            // keeps the square root defined, and z never drops below fitCz + about 0.22R. With
            // fitR 0.5 and fitCz 0.05, the centre point gives 0.55.
            float rr = Mathf.Min(dx * dx + dy * dy, fitR * fitR * 0.95f);
            return fitCz + Mathf.Sqrt(fitR * fitR - rr);
        }

        /// <summary>
        /// Maps face-plane coordinates to a point on the head in root space. x and y are scaled by
        /// PSize around the fitted centre and shifted by PFaceY; z sits on the surface plus the
        /// part's layer offset eps, a fixed 0.012 gap and PDepth.
        /// </summary>
        Vector3 Pos(float x, float y, float eps)
        {
            float S = FaceMod.PSize.Value;
            float ax = fitCx + x * S;
            float ay = fitCy + FaceMod.PFaceY.Value + y * S;
            float z = SurfaceZ(ax, ay) + eps + 0.012f + FaceMod.PDepth.Value;   // staly odstep nad skora
            return new Vector3(ax, ay, z);
        }

        public void SetVisible(bool v)
        {
            // Toggles the root only on a real change; with no root there is nothing to show.
            if (root == null || visible == v) return;
            visible = v;
            root.SetActive(v);
        }

        /// <summary>
        /// Lays out every part from the smoothed values. PlaceRoot runs first each frame, so
        /// changes to the axis settings take effect at once.
        /// </summary>
        void Apply()
        {
            PlaceRoot();

            float S = FaceMod.PSize.Value;
            // The mouth line drops by up to 0.04 as the mouth opens fully; eyeY and eyeX place the
            // brows from settings.
            float baseY = FaceMod.PMouthY.Value + open * 0.04f;
            float eyeY = FaceMod.PBrowY.Value;
            float eyeX = FaceMod.PBrowX.Value;

            // Rozklad mimiki na otwartosc / szerokosc / kaciki
            float openness = open * 0.24f;
            // The mouth's half-width grows with smile, open and wide, shrinks with pucker, and is
            // clamped to 0.06..0.24. The neutral smile of 0.3 gives 0.1635.
            float halfW = Mathf.Clamp(0.15f + 0.045f * Mathf.Max(0f, smile) + 0.02f * open + 0.04f * wide - 0.065f * pucker, 0.06f, 0.24f);
            float corner = smile * 0.06f;
            // openness reaches at most 0.24. Above 0.03 (open above 0.125) the dark gap shows, and
            // above 0.034 the teeth show too. For open 0.5, openness is 0.12 and the teeth are
            // 0.042 tall.
            bool slit = openness > 0.03f;   // otwarte: widoczna szczelina ust

            // Szczelina ust
            float gapBot = baseY - corner * 0.5f - openness;       // dolna linia szczeliny
            if (mouthR != null) mouthR.enabled = slit;
            if (slit)
            {
                float midY = baseY - corner * 0.17f - openness * 0.5f;
                mouth.localPosition = Pos(0f, midY, 0.004f);
                mouth.localScale = new Vector3(halfW * 1.96f * S, openness * S, 0.05f);
            }
            bool teethOn = slit && openness > 0.034f;
            if (teethR != null) teethR.enabled = teethOn;
            // Zeby rosna z otworem ust
            if (teethOn)
            {
                float tall = Mathf.Min(0.045f, openness * 0.35f);
                float topY = baseY - corner * 0.5f;                 // gorna krawedz = gorny kacik
                teeth.localPosition = Pos(0f, topY - 0.009f - tall * 0.5f, 0.006f);
                teeth.localScale = new Vector3(halfW * 1.1f * S, tall * S, 0.02f);
            }
            // The tongue shows when the mouth is wide open (open above 0.55) or when it is pushed
            // out. When pushed out, it hangs below the gap's lower line and grows with tongueOut.
            bool tongueVis = (slit && open > 0.55f) || tongueOut > 0.05f;
            if (tongueR != null) tongueR.enabled = tongueVis;
            if (tongueVis)
            {
                if (tongueOut > 0.05f)
                {
                    // Jezyk wystawiony ponizej szczeliny ust
                    float tongueLen = 0.07f + 0.1f * tongueOut;
                    tongue.localPosition = Pos(0f, gapBot - tongueLen * 0.35f, 0.005f);
                    tongue.localScale = new Vector3(halfW * 0.6f * S, tongueLen * S, 0.03f);
                }
                else
                {
                    float mid = baseY - corner * 0.5f;
                    tongue.localPosition = Pos(0f, mid - openness * 0.8f, 0.005f);
                    tongue.localScale = new Vector3(halfW * 0.7f * S, openness * 0.38f * S, 0.03f);
                }
            }

            // Wargi z odcinkow ulozonych wzdluz luku
            float topS = 2f * halfW / 12f;   // rozstaw odcinkow
            // The lower lip shows when the mouth is slightly open or the tongue is out. It bows
            // down by openness at the centre and meets the upper lip at the ends, where nx² is 1.
            bool botOn = openness > 0.026f || tongueOut > 0.05f;
            for (int i = 0; i < LipSegments; i++)
            {
                // nx runs from -1 to 1 over the 13 segments in steps of 1/6. The corner term puts
                // the ends at +0.5·corner and the middle at -0.5·corner, so a positive smile lifts
                // the corners; skew tilts the line and wob adds noise to each segment.
                float nx = i / 12f * 2f - 1f;
                float px = nx * halfW;
                float py = baseY + corner * (nx * nx - 0.5f) + skew * 0.045f * nx;
                if (wob > 0.01f) py += wob * 0.03f * (Mathf.PerlinNoise(time * 14f + i * 0.7f, seed) - 0.5f) * 2f;
                // Each segment is at least about as wide as the spacing, so the line looks
                // unbroken, and segments are thicker in the middle.
                float wys = Mathf.Max(topS * 0.95f, 0.024f + 0.015f * (1f - nx * nx));
                lipU[i].localPosition = Pos(px, py, 0.009f);
                lipU[i].localScale = new Vector3(wys * S, wys * S, 0.03f);
                if (lipLR[i] != null) lipLR[i].enabled = botOn;
                if (botOn)
                {
                    float lift = openness * (1f - nx * nx);
                    lipL[i].localPosition = Pos(px, py - lift, 0.009f);
                    lipL[i].localScale = new Vector3(wys * S, wys * S, 0.03f);
                }
            }

            // The right brow uses sign +1 and the left uses -1, so their tilts mirror each other
            // across the face's centre line.
            PlaceBrow(browRT, eyeX, eyeY, 1f, raiseR, S);
            PlaceBrow(browLT, -eyeX, eyeY, -1f, raiseL, S);
        }

        /// <summary>
        /// Places one brow as an arch of segments, rotated by tilt around its centre and shifted up
        /// by lift. Example with angry 1 and raise 0: tilt is 24° with the sign's direction, lift
        /// is -0.02 and the arch height is 0.002.
        /// </summary>
        void PlaceBrow(Transform[] seg, float cx, float cyBrow, float sign, float raise, float S)
        {
            float tilt = (angry * 24f - raise * 8f) * sign * Mathf.Deg2Rad;
            float lift = raise * 0.045f - angry * 0.02f;
            float span = 0.15f;
            float half = span * 0.5f;
            float arch = Mathf.Max(0f, 0.012f + 0.015f * raise - 0.01f * angry);   // wyniesienie luku
            float cosT = Mathf.Cos(tilt), sinT = Mathf.Sin(tilt);
            float segLen = span / (BrowSegments - 1);
            for (int i = 0; i < BrowSegments; i++)
            {
                float u = (float)i / (BrowSegments - 1) * 2f - 1f;   // -1..1
                float r = u * half;
                float off = arch * (1f - u * u);
                // obrot okolo srodka brwi ("smutek/zlosc")
                float px = cx + r * cosT - off * sinT;
                // The arch offset peaks at the middle (u = 0) and is rotated together with the
                // segment positions.
                float py = cyBrow + lift + r * sinT + off * cosT;
                // Segments are no smaller than their spacing; the middle one is up to 0.028 across
                // and the ends are 30 % smaller.
                float sz = Mathf.Max(segLen * 1.05f, 0.028f * (1f - 0.3f * Mathf.Abs(u)));   // srodek nieco masywniejszy
                seg[i].localPosition = Pos(px, py, 0.009f);
                seg[i].localScale = new Vector3(sz * S, sz * S, 0.03f);
            }
        }

        /// <summary>
        /// Searches the given object's hierarchy first and, if nothing is found, the whole
        /// hierarchy under its topmost parent.
        /// </summary>
        static Transform FindHead(Transform start)
        {
            Transform t = FindHeadIn(start);
            if (t == null && start.root != start) t = FindHeadIn(start.root);
            return t;
        }

        // Uniwersalne szukanie glowy: dokladnie "head", potem pierwsza nazwa z "head" (bez przedmiotow jak headphone / headset).
        static Transform FindHeadIn(Transform start)
        {
            // Breadth-first: an exact "head" wins wherever it is. Otherwise the shallowest name
            // containing "head" but not "phone" or "set" is returned.
            Transform best = null;
            Queue<Transform> q = new Queue<Transform>();
            q.Enqueue(start);
            while (q.Count > 0)
            {
                Transform t = q.Dequeue();
                string n = t.name.ToLowerInvariant();
                if (n == "head") return t;                                  // dokladne trafienie
                if (best == null && n.Contains("head") && !n.Contains("phone") && !n.Contains("set")) best = t;
                for (int i = 0; i < t.childCount; i++) q.Enqueue(t.GetChild(i));
            }
            return best;
        }

        /// <summary>
        /// Builds a slash-separated path from the top of the hierarchy down to t, for the log.
        /// </summary>
        static string Path(Transform t)
        {
            string s = t.name;
            while (t.parent != null) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }

        /// <summary>
        /// Starts up to two levels above t so the head's surroundings show; any error ends the dump
        /// silently.
        /// </summary>
        static void Dump(Transform t, MelonLogger.Instance log)
        {
            try
            {
                Transform start = t;
                // Climbs at most two parents and stops early at the top of the hierarchy.
                for (int i = 0; i < 2 && start.parent != null; i++) start = start.parent;
                log.Msg("--- hierarchia (zrzut) ---");
                DumpRec(start, 0, log, new int[] { 0 });
                log.Msg("--- koniec zrzutu ---");
            }
            catch { }
        }

        /// <summary>
        /// count is a one-element array shared by the whole recursion, so the limit applies to the
        /// total: at most 81 lines, at depths 0 to 6.
        /// </summary>
        static void DumpRec(Transform t, int depth, MelonLogger.Instance log, int[] count)
        {
            if (count[0]++ > 80 || depth > 6) return;
            string extra = "";
            try
            {
                if (t.GetComponent<Renderer>() != null) extra += " [Renderer]";
                if (t.GetComponent<Rigidbody>() != null) extra += " [Rigidbody]";
            }
            catch { }
            log.Msg(new string(' ', depth * 2) + t.name + extra);
            for (int i = 0; i < t.childCount; i++) DumpRec(t.GetChild(i), depth + 1, log, count);
        }
    }
}
