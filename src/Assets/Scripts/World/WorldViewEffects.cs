/*
 * Provides the effects layer of the world view: post-processing, additive HDR glow materials, a
 * shader-driven nebula backdrop, three shared particle systems, camera shake, engine trails and
 * glows, and combat effects. Combat events become beams, bursts, sparks and floating damage
 * numbers. Each spawned sprite is recorded as an Effect so UpdateEffects can fade and destroy it.
 * InitFx runs after the roots exist and before BuildBackdrop. UpdateBackdropFx is called from
 * UpdateCamera each frame so the nebula follows the camera that was just placed, and Shake raises
 * an amount that UpdateShake decays every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Priviria.V1;

namespace Selbevan.Client
{
    public partial class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Trails and engine glows draw just under ship bodies (10) but above drops (0).
        /// </summary>
        const int OrderTrail = 8;
        const int OrderEngine = 9;

        /// <summary>
        /// Shader property ids are cached once, so the per-frame SetVector and SetFloat calls skip
        /// string lookups.
        /// </summary>
        static readonly int OffsetId = Shader.PropertyToID("_Offset");
        static readonly int ViewSizeId = Shader.PropertyToID("_ViewSize");
        static readonly int SeedId = Shader.PropertyToID("_Seed");
        static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        static readonly int ModeId = Shader.PropertyToID("_Mode");
        static readonly int OctavesId = Shader.PropertyToID("_Octaves");
        static readonly int CloudTexId = Shader.PropertyToID("_CloudTex");

        Material nebulaMaterial;
        Transform nebulaQuad;
        ParticleSystem sparks;
        ParticleSystem embers;
        ParticleSystem smoke;
        Material trailMaterial;
        Material beamCoreMaterial;
        Material beamGlowMaterial;
        Material glowMaterial;
        /// <summary>
        /// shakeOffset is in Unity units and is added straight to the camera position; shakeAmount
        /// is the decaying magnitude behind it.
        /// </summary>
        Vector2 shakeOffset;
        float shakeAmount;
        /// <summary>
        /// The cloud pass is rendered into cloudTarget every frame and sampled by the nebula
        /// material in mode 2.
        /// </summary>
        Material cloudMaterial;
        RenderTexture cloudTarget;

        /// <summary>
        /// Applies graphics settings and adds a global post-processing volume if the profile
        /// resource exists. Settings are re-applied once the volume's Bloom component is known.
        /// Then builds the shared glow materials, an optional nebula quad at order -110 behind the
        /// backdrop, and the spark, ember and smoke particle systems.
        /// </summary>
        void InitFx()
        {
            Gfx.Apply();
            var ppVolume = Resources.Load<VolumeProfile>("SelbevanVolume");
            if (ppVolume != null)
            {
                var ppGo = new GameObject("PostFx");
                ppGo.transform.SetParent(transform, false);
                var volume = ppGo.AddComponent<Volume>();
                volume.isGlobal = true;
                // Priority 10 lets this volume win over global volumes with lower priority.
                volume.priority = 10f;
                volume.sharedProfile = ppVolume;
                if (ppVolume.TryGet(out Bloom bloom)) Gfx.BloomComponent = bloom;
                Gfx.Apply();
            }
            glowMaterial = HdrAdditive(2.2f);
            beamGlowMaterial = HdrAdditive(1.6f);
            beamCoreMaterial = HdrAdditive(4f);
            trailMaterial = HdrAdditive(1.8f);

            var nebula = Resources.Load<Shader>("Shaders/SelbevanNebula");
            if (nebula != null)
            {
                nebulaMaterial = new Material(nebula);
                var nebulaObj = Shapes.NewSprite("Nebula", backdropRoot, Shapes.White, -110, false);
                nebulaObj.sharedMaterial = nebulaMaterial;
                nebulaQuad = nebulaObj.transform;
            }

            sparks = BuildParticles("Sparks", glowMaterial, 0.55f, 0.6f);
            embers = BuildParticles("Embers", glowMaterial, 1.3f, 1.6f);
            smoke = BuildParticles("Smoke", Shapes.SpriteMaterialWith(Shapes.Glow.texture), 1.6f, 0.4f);
        }

        /// <summary>
        /// Additive glow material whose colour exceeds 1, so under HDR rendering its output can
        /// reach bloom brightness. Beam cores use 4 and beam glow uses 1.6.
        /// </summary>
        static Material HdrAdditive(float intensity)
        {
            var material = new Material(Shapes.AdditiveMaterial) { mainTexture = Shapes.Glow.texture };
            material.SetColor("_Color", new Color(intensity, intensity, intensity, 1f));
            return material;
        }

        /// <summary>
        /// Builds a world-space particle system that only receives particles through Emit, with no
        /// shape and no gravity. Each particle's alpha fades 1 → 0.7 → 0 and its size shrinks to
        /// 20% over its life. World simulation keeps emitted particles where they spawned even if
        /// fxRoot moves.
        /// </summary>
        ParticleSystem BuildParticles(string name, Material material, float lifetime, float drag)
        {
            var go = new GameObject(name);
            go.transform.SetParent(fxRoot, false);
            var fx = go.AddComponent<ParticleSystem>();
            fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = fx.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = lifetime;
            main.maxParticles = 2000;
            main.gravityModifier = 0f;
            var emission = fx.emission;
            emission.enabled = false;   // sempre emetem via Emit(), mai pel seu compte
            var shape = fx.shape;
            shape.enabled = false;
            var drift = fx.limitVelocityOverLifetime;
            drift.enabled = true;
            drift.dampen = drag * 0.1f;
            // A limit of 0 with a dampen fraction pulls speed toward zero every step. Drag 0.6
            // gives a dampen of 0.06.
            drift.limit = 0f;
            var color = fx.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            var size = fx.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.sortingOrder = OrderFx;
            // Started once and left running, so particles pushed in with Emit are simulated.
            fx.Play();
            return fx;
        }

        /// <summary>
        /// Stretches the nebula quad over exactly the camera's view and passes the shader the
        /// camera position, view size, sector seed and brightness. It also toggles the dust
        /// parallax layers and picks a rendering path from the graphics settings. Does nothing when
        /// the nebula shader failed to load.
        /// </summary>
        void UpdateBackdropFx()
        {
            if (nebulaMaterial == null) return;
            var height = cam.orthographicSize * 2f;
            var width = height * cam.aspect;
            nebulaQuad.position = new Vector3(cam.transform.position.x, cam.transform.position.y, 0f);
            nebulaQuad.localScale = new Vector3(width, height, 1f);

            // La seed deriva del sector: cada lloc té la seva pròpia nebulosa.
            var seed = 1f;
            // The seed always stays in 0..97. For sector id "ab": 1 → (31 + 97) % 97 = 31 → (961 +
            // 98) % 97 = 89.
            if (session.Welcome != null)
                foreach (var c in session.Welcome.SectorId) seed = (seed * 31f + c) % 97f;

            var offset = new Vector4(cameraPos.x, cameraPos.y, 0f, 0f);
            var viewSize = new Vector4(width, height, 0f, 0f);
            nebulaMaterial.SetVector(OffsetId, offset);
            nebulaMaterial.SetVector(ViewSizeId, viewSize);
            nebulaMaterial.SetFloat(SeedId, seed);
            nebulaMaterial.SetFloat(IntensityId, 2.4f * Gfx.NebulaBrightness);

            // Active state is set only when it differs, so SetActive is not called every frame.
            foreach (var (t, _, _) in parallax)
                if (t.gameObject.activeSelf != Gfx.Dust) t.gameObject.SetActive(Gfx.Dust);

            // WebGL with the nebula on uses mode 0 with 2 to 5 octaves (level 1 gives 2, level 4
            // or higher gives 5). The legacy option uses mode 0 with 5 octaves. Level 0 or below
            // switches to mode 3 and frees the cloud texture. Otherwise clouds are rendered into a
            // small texture that the quad samples in mode 2.
            if (Application.platform == RuntimePlatform.WebGLPlayer && Gfx.Nebula > 0)
            {
                nebulaMaterial.SetFloat(ModeId, 0f);
                nebulaMaterial.SetFloat(OctavesId, Mathf.Clamp(Gfx.Nebula + 1, 2, 5));
            }
            else if (Gfx.LegacyNebula)
            {
                nebulaMaterial.SetFloat(ModeId, 0f);
                nebulaMaterial.SetFloat(OctavesId, 5f);
            }
            else if (Gfx.Nebula <= 0)
            {
                nebulaMaterial.SetFloat(ModeId, 3f);
                ReleaseCloudTarget();
            }
            else
            {
                var h = Gfx.NebulaHeights[Mathf.Clamp(Gfx.Nebula, 1, 4)];
                // Texture height comes from the level's NebulaHeights entry and width follows the
                // aspect ratio, at least 16. Height 180 at 16:9 gives 320.
                var pixelW = Mathf.Max(16, Mathf.RoundToInt(h * cam.aspect));
                // The texture is reallocated only when the required size changes, such as after a
                // window resize or a level change.
                if (cloudTarget == null || cloudTarget.width != pixelW || cloudTarget.height != h)
                {
                    ReleaseCloudTarget();
                    cloudTarget = new RenderTexture(pixelW, h, 0, RenderTextureFormat.ARGBHalf)
                    { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "NebulaClouds" };
                }
                if (cloudMaterial == null) cloudMaterial = new Material(nebulaMaterial.shader);
                cloudMaterial.SetVector(OffsetId, offset);
                cloudMaterial.SetVector(ViewSizeId, viewSize);
                cloudMaterial.SetFloat(SeedId, seed);
                cloudMaterial.SetFloat(ModeId, 1f);
                cloudMaterial.SetFloat(IntensityId, 2.4f * Gfx.NebulaBrightness);
                cloudMaterial.SetFloat(OctavesId, Gfx.Nebula == 1 ? 3f : 5f);
                // Blit with a null source just runs pass 0 of the cloud material over the whole
                // target.
                Graphics.Blit((Texture)null, cloudTarget, cloudMaterial, 0);
                nebulaMaterial.SetTexture(CloudTexId, cloudTarget);
                nebulaMaterial.SetFloat(ModeId, 2f);
            }
        }

        /// <summary>
        /// Release frees the GPU memory and Destroy removes the object. Nulling the field makes the
        /// next cloud pass allocate a new texture.
        /// </summary>
        void ReleaseCloudTarget()
        {
            if (cloudTarget == null) return;
            cloudTarget.Release();
            Destroy(cloudTarget);
            cloudTarget = null;
        }

        // === Camera shake
        Vector2 UpdateShake()
        {
            // Decays by 28 per unscaled second, so even the cap of 14 dies out in half a second,
            // independent of Time.timeScale.
            shakeAmount = Mathf.MoveTowards(shakeAmount, 0f, Time.unscaledDeltaTime * 28f);
            if (shakeAmount <= 0.01f) return Vector2.zero;
            var t = Time.unscaledTime * 55f;
            // Two Perlin samples taken along different axes give a smooth pseudo-random offset in
            // -1..1 per axis. It is scaled by the amount and the user's shake setting.
            var n = new Vector2(Mathf.PerlinNoise(t, 0.3f) - 0.5f, Mathf.PerlinNoise(0.7f, t) - 0.5f) * 2f;
            return n * shakeAmount * Gfx.Shake;
        }

        void Shake(float amount)
        {
            // "Off" és un desig real: un esdeveniment qualsevol no ha de tornar a agitar la càmera.
            if (Gfx.Shake <= 0.01f) return;
            // A stronger shake replaces a weaker one instead of adding to it, capped at 14. A
            // request of 6 while 4 remains gives 6.
            shakeAmount = Mathf.Min(14f, Mathf.Max(shakeAmount, amount));
        }

        /// <summary>
        /// Trail and engine colour: the own ship light blue, NPCs by rank, projectiles orange, and
        /// other craft their faction's colour token. Drones use their owner's faction; anything
        /// without an identity or faction gets a default blue.
        /// </summary>
        Color CraftColor(in EntityState e)
        {
            if (e.Id == session.SelfId) return new Color(0.55f, 0.85f, 1f);
            if (e.Kind == EntityKind.Npc)
                return e.NpcRank == 2 ? new Color(1f, 0.55f, 0.2f) : new Color(1f, 0.35f, 0.3f);
            if (e.Kind == EntityKind.Projectile) return new Color(1f, 0.6f, 0.25f);
            if (session.Identities.TryGetValue(e.Kind == EntityKind.Drone ? e.OwnerEntity : e.Id, out var id))
            {
                var faction = session.Faction(id.FactionId);
                if (faction != null) return Theme.Token(faction.ColorToken);
            }
            return new Color(0.6f, 0.8f, 1f);
        }

        /// <summary>
        /// Unpowered entities only get a pulsing glow halo, created once for collectable kinds, and
        /// their body spins slowly. Craft and projectiles get a trail and engine glow, created on
        /// first need and placed behind the heading, whose length, width and brightness follow
        /// speed.
        /// </summary>
        void UpdateCraftFx(Visual v, in EntityState e, bool powered, bool alive)
        {
            if (!powered)
            {
                if (v.Halo == null && GameSession.IsCollectable(e.Kind))
                {
                    v.Halo = Shapes.NewSprite("halo", v.Root.transform, Shapes.Glow, -1, true);
                    v.Halo.sharedMaterial = glowMaterial;
                    v.Halo.color = e.Kind == EntityKind.Money ? Theme.ValueCredits
                        : e.Kind == EntityKind.Lootbox ? Theme.Accent
                        : Theme.EntityResource;
                }
                if (v.Halo != null)
                {
                    // The halo breathes between 2.1 and 3.1 times the drawn size. e.Id % 7 offsets
                    // the phase so neighbouring drops do not pulse in step.
                    var s = v.Size * (2.6f + 0.5f * Mathf.Sin(Time.time * 3f + e.Id % 7));
                    v.Halo.transform.localScale = new Vector3(s, s, 1f);
                    var c = v.Halo.color; c.a = 0.35f; v.Halo.color = c;
                    // UpdateVisual leaves drops unrotated, so this spin is their only rotation. Id
                    // % 360 staggers the starting angle.
                    v.Body.transform.localRotation = Quaternion.Euler(0f, 0f, Time.time * 25f + e.Id % 360);
                }
                return;
            }
            var color = CraftColor(in e);

            if (v.Trail == null)
            {
                var trailGo = new GameObject("trail");
                trailGo.transform.SetParent(v.Root.transform, false);
                v.Trail = trailGo.AddComponent<TrailRenderer>();
                v.Trail.sharedMaterial = trailMaterial;
                v.Trail.sortingOrder = OrderTrail;
                v.Trail.numCapVertices = 4;
                v.Trail.minVertexDistance = 2f;
                v.Trail.textureMode = LineTextureMode.Stretch;
                v.Trail.alignment = LineAlignment.TransformZ;

                v.Engine = Shapes.NewSprite("engine", v.Root.transform, Shapes.Glow, OrderEngine, true);
                v.Engine.sharedMaterial = glowMaterial;
                // LastPosition is seeded so the first frame is not taken for a jump.
                v.LastPosition = v.Position;
            }

            var speed = new Vector2((float)e.Vx, (float)e.Vy).magnitude;
            // Thrust reaches 1 at 260 units/s, so speed 130 gives 0.5.
            var thrust = Mathf.Clamp01(speed / 260f);
            var isProjectile = e.Kind == EntityKind.Projectile;
            var heading = isProjectile ? Mathf.Atan2((float)e.Vy, (float)e.Vx) : (float)e.Rotation;
            // Offset opposite the heading, with y negated into Unity space, at 42% of the size for
            // craft and 30% for projectiles. Size 40 heading along +x puts the nozzle at (-16.8,
            // 0).
            var back = -new Vector2(Mathf.Cos(heading), -Mathf.Sin(heading)) * v.Size * (isProjectile ? 0.3f : 0.42f);

            // A move of more than 250 units in one frame (squared 62500) clears the trail, so no
            // streak is drawn across the gap.
            if ((v.Position - v.LastPosition).sqrMagnitude > 62500f) v.Trail.Clear();
            v.LastPosition = v.Position;
            v.Trail.transform.localPosition = back;
            // Trails emit only when enabled in settings and only for living entities faster than
            // 25 units/s. Craft trail lifetime grows from 0.35 to 0.7 s with thrust.
            v.Trail.emitting = Gfx.Trails && alive && speed > 25f;
            v.Trail.time = isProjectile ? 0.25f : 0.35f + 0.35f * thrust;
            v.Trail.startWidth = v.Size * (isProjectile ? 0.35f : 0.24f);
            v.Trail.endWidth = 0f;
            v.Trail.startColor = new Color(color.r, color.g, color.b, 0.75f);
            v.Trail.endColor = new Color(color.r, color.g, color.b, 0f);

            // The engine glow shows above 4% thrust (about 10.4 units/s) and flickers between
            // roughly 85% and 100% of its size.
            v.Engine.enabled = alive && thrust > 0.04f;
            v.Engine.transform.localPosition = back;
            var flicker = 0.85f + 0.15f * Mathf.PerlinNoise(Time.time * 22f, e.Id % 13);
            var scale = v.Size * (0.35f + 0.6f * thrust) * flicker;
            v.Engine.transform.localScale = new Vector3(scale, scale, 1f);
            v.Engine.color = new Color(color.r, color.g, color.b, 0.9f);
        }

        // === Esdeveniments de combat: feixos, impacte, guspires, dany flotant.
        void OnCombatEvents(IList<CombatEvent> events)
        {
            // The effect point is the target's Visual position, or the event's source coordinates
            // when the target has no Visual.
            foreach (var ev in events)
            {
                var hasTarget = visuals.TryGetValue(ev.TargetEntityId, out var target);
                var at = hasTarget ? target.Position : new Vector2((float)ev.SourceX, (float)ev.SourceY);
                var isSelfTarget = ev.TargetEntityId == session.SelfId;
                var isSelfSource = ev.SourceEntityId == session.SelfId;

                // Hits are drawn here only when the target has a Visual. Structure targets are
                // drawn by OnStructureCombat, which receives the same event batches.
                if (ev.Kind == CombatEventKind.Hit)
                {
                    if (!hasTarget) continue;
                    var hasSource = visuals.TryGetValue(ev.SourceEntityId, out var source);
                    var from = hasSource ? source.Position : new Vector2((float)ev.SourceX, (float)ev.SourceY);
                    // Beam colours: gold for the own ship's shots, red from hostile visuals, blue
                    // otherwise.
                    var beamColor = isSelfSource ? new Color(1f, 0.82f, 0.45f)
                        : hasSource && source.Hostile ? new Color(1f, 0.3f, 0.35f)
                        : new Color(0.45f, 0.8f, 1f);

                    // The impact point jitters around the centre by up to 8 units, or up to 20% of
                    // the size for small targets.
                    var impact = at + UnityEngine.Random.insideUnitCircle * Mathf.Min(8f, target.Size * 0.2f);

                    // No beam is drawn without a source, when source and target coincide, or for
                    // cannon and rocket causes (see IsProjectileCause).
                    if (ev.SourceEntityId != 0 && Vector2.SqrMagnitude(from - at) > 1f && !IsProjectileCause(ev.CauseId))
                    {
                        Beam(from, impact, beamColor);
                        Burst(from, 6f, 22f, 0.09f, beamColor, Shapes.Glow, glowMaterial);
                    }
                    // Shield is the value cached at the last UpdateVisual. A shielded target also
                    // gets a ring burst and shield-coloured sparks.
                    var defended = target.Shield > 0;
                    if (defended)
                        Burst(at, target.Size * 1.5f, target.Size * 1.9f, 0.22f,
                            Theme.VitalShield, Shapes.Ring(0.14f), glowMaterial);
                    Burst(impact, 10f, 34f, 0.12f, defended ? Theme.VitalShield : Theme.FxHit, Shapes.Glow, glowMaterial);
                    // Sparks fly back toward the shooter, because EmitSparks sprays around the
                    // reversed direction.
                    EmitSparks(impact, (impact - from).normalized, defended ? Theme.VitalShield : beamColor, 7);
                    if (ev.Damage > 0 && Gfx.DamageNumbers)
                        Float(at, ev.Damage.ToString(), isSelfTarget ? Theme.Danger : Theme.FxHit);
                    // Self hits shake by 2.5 plus 0.12 per damage point, with the extra capped at
                    // 5. 20 damage gives 4.9.
                    if (isSelfTarget) Shake(2.5f + Mathf.Min(5f, ev.Damage * 0.12f));
                }
                else if (ev.Kind == CombatEventKind.Destroyed)
                {
                    // For Destroyed events the dying entity is in SourceEntityId. Without its
                    // Visual, the event coordinates and a size of 80 are used.
                    var hasVictim = visuals.TryGetValue(ev.SourceEntityId, out var victim);
                    var where = hasVictim ? victim.Position : new Vector2((float)ev.SourceX, (float)ev.SourceY);
                    var size = hasVictim ? Mathf.Max(60f, victim.Size * 2.4f) : 80f;
                    Explode(where, size);
                    var distance = session.HasSelf ? (where - Pos(session.Self)).magnitude : 9999f;
                    // Shake falls from 9 at 100 units to 0 at 900 units, times size / 80 clamped
                    // to 0.8..2.2. Distance 500 with size 120 gives 4.5 × 1.5 = 6.75.
                    Shake(Mathf.Lerp(9f, 0f, Mathf.InverseLerp(100f, 900f, distance)) * Mathf.Clamp(size / 80f, 0.8f, 2.2f));
                }
            }
        }

        /// <summary>
        /// Draws a laser between two server points as sprites stretched along the line and centred
        /// on its midpoint. The layers are a wide translucent glow, a narrow core lightened 60%
        /// toward white, and, if "fx-laser" art exists, an art strip on top. Every layer lasts 0.16
        /// s and thins out through UpdateEffects.
        /// </summary>
        void Beam(Vector2 from, Vector2 to, Color color)
        {
            var along = to - from;
            var length = along.magnitude;
            var angle = Mathf.Atan2(along.y, along.x);
            var rotation = Quaternion.Euler(0f, 0f, Angle(angle)); // 2D -> Unity angle mirror
            var center = ToUnity((from.x + to.x) / 2f, (from.y + to.y) / 2f);

            // One beam layer with the given material, width and tint, registered as a beam Effect
            // with uniform scaling disabled.
            void Layer(Material material, float width, Color tint)
            {
                var renderer = Shapes.NewSprite("beam", fxRoot, Shapes.Beam, OrderFx, true);
                renderer.sharedMaterial = material;
                renderer.color = tint;
                renderer.transform.SetPositionAndRotation(center, rotation);
                var scale = new Vector3(length, width, 1f);
                renderer.transform.localScale = scale;
                effects.Add(new Effect
                {
                    Go = renderer.gameObject, Renderer = renderer, Start = Time.time, Duration = 0.16f, Color = tint,
                    FromScale = -1f, BeamScale = scale, IsBeam = true,
                });
            }

            Layer(beamGlowMaterial, 22f, new Color(color.r, color.g, color.b, 0.55f));
            Color white = Color.white;

            Layer(beamCoreMaterial, 5f, UnityEngine.Color.Lerp(color, white, 0.6f));
            var laserSprite = Shapes.World("fx-laser");
            if (laserSprite != null)
            {
                const float coreWidth = 3f;
                // Sorting order 21 puts the art just above the other beam layers at OrderFx 20.
                var core = Shapes.NewSprite("beam-art", fxRoot, laserSprite, 21, true);
                core.sharedMaterial = beamCoreMaterial;
                var hot = UnityEngine.Color.Lerp(color, white, 0.35f);
                core.color = hot;
                var size = laserSprite.bounds.size;
                var scale = new Vector3(coreWidth / (size.x * 0.01f), length / (size.y * 0.73f), 1f);
                // The extra 90 degrees is needed because this strip's length runs along its y
                // scale, while the layers above stretch along x.
                core.transform.SetPositionAndRotation(center, rotation * Quaternion.Euler(0f, 0f, 90f));
                core.transform.localScale = scale;
                effects.Add(new Effect
                {
                    Go = core.gameObject, Renderer = core, Start = Time.time, Duration = 0.16f, Color = hot,
                    FromScale = -1f, BeamScale = scale, IsBeam = true,
                });
            }
        }

        /// <summary>
        /// Particle level 0 emits nothing, and level 1 halves the count rounding up (7 becomes 4).
        /// Each spark spreads around the reversed direction with a speed of 60–240, a size of 2.5–6
        /// and a life of 0.18–0.5 s.
        /// </summary>
        void EmitSparks(Vector2 at, Vector2 direction, Color color, int count)
        {
            if (Gfx.Particles == 0) return;
            if (Gfx.Particles == 1) count = (count + 1) / 2;
            var emit = new ParticleSystem.EmitParams();
            for (var i = 0; i < count; i++)
            {
                var spread = (-direction + UnityEngine.Random.insideUnitCircle * 0.9f).normalized;
                emit.position = ToUnity(at.x, at.y);
                // y is negated into Unity space, as with positions.
                emit.velocity = new Vector3(spread.x, -spread.y, 0f) * UnityEngine.Random.Range(60f, 240f);
                emit.startSize = UnityEngine.Random.Range(2.5f, 6f);
                emit.startLifetime = UnityEngine.Random.Range(0.18f, 0.5f);
                emit.startColor = Color.Lerp(color, Color.white, UnityEngine.Random.value * 0.5f);
                sparks.Emit(emit, 1);
            }
        }

        /// <summary>
        /// Layers a bright glow flash, optional explosion art and an expanding ring. It then feeds
        /// embers and ten smoke puffs into the shared particle systems.
        /// </summary>
        void Explode(Vector2 at, float size)
        {
            var overlay = Shapes.World("fx-explosion");
            Burst(at, size * 0.5f, size * 2.6f, 0.18f, new Color(1f, 0.95f, 0.8f), Shapes.Glow, glowMaterial);
            if (overlay != null) Burst(at, size * 0.35f, size * 1.15f, 0.45f,
                Color.white, overlay, Shapes.AdditiveMaterial);
            Burst(at, size * 0.3f, size * 2.2f, 0.55f, Theme.FxDestroy, Shapes.Ring(0.06f), glowMaterial);
            var emit = new ParticleSystem.EmitParams();
            var origin = ToUnity(at.x, at.y);
            // The ember count is 0.45 per size unit clamped to 24..110, or a third of that at
            // particle level 1. Size 80 gives 36, or 12.
            var embersCount = Gfx.Particles == 0 ? 0 : Mathf.Clamp((int)(size * 0.45f), 24, 110) / (Gfx.Particles == 1 ? 3 : 1);
            for (var i = 0; i < embersCount; i++)
            {
                var dir = UnityEngine.Random.insideUnitCircle.normalized;
                emit.position = origin + (Vector3)(dir * UnityEngine.Random.Range(0f, size * 0.15f));
                // Maximum ember speed grows with size as 90 + 3.2 × size, so size 80 allows up to
                // 346.
                emit.velocity = dir * UnityEngine.Random.Range(40f, 90f + size * 3.2f);
                emit.startSize = UnityEngine.Random.Range(3f, 9f);
                emit.startLifetime = UnityEngine.Random.Range(0.5f, 1.4f);
                emit.startColor = Color.Lerp(new Color(1f, 0.45f, 0.15f), new Color(1f, 0.9f, 0.6f), UnityEngine.Random.value);
                embers.Emit(emit, 1);
            }
            // Smoke is emitted whatever the particle setting: ten large, slow, dim grey puffs.
            for (var i = 0; i < 10; i++)
            {
                var dir = UnityEngine.Random.insideUnitCircle;
                emit.position = origin + (Vector3)(dir * size * 0.25f);
                emit.velocity = dir * UnityEngine.Random.Range(8f, 40f);
                emit.startSize = UnityEngine.Random.Range(size * 0.5f, size * 1.1f);
                emit.startLifetime = UnityEngine.Random.Range(0.9f, 1.8f);
                emit.startColor = new Color(0.32f, 0.28f, 0.3f, 0.28f);
                smoke.Emit(emit, 1);
            }
        }

        /// <summary>
        /// Substring test on the cause id: any id containing "cannon" or "rocket" matches, and null
        /// or empty never does.
        /// </summary>
        static bool IsProjectileCause(string causeId)
        {
            return !string.IsNullOrEmpty(causeId) && (causeId.Contains("cannon") || causeId.Contains("rocket"));
        }

        /// <summary>
        /// Spawns a sprite that grows from fromSize to toSize world units over the given seconds
        /// while fading. Both sizes are divided by the sprite's larger bounds extent, so they do
        /// not depend on the art's own dimensions.
        /// </summary>
        void Burst(Vector2 at, float fromSize, float toSize, float seconds, Color color, Sprite sprite, Material material = null)
        {
            var renderer = Shapes.NewSprite("burst", fxRoot, sprite, OrderFx, false);
            if (material != null) renderer.sharedMaterial = material;
            renderer.transform.position = ToUnity(at.x, at.y);
            renderer.color = color;
            var extent = Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y);
            effects.Add(new Effect
            {
                Go = renderer.gameObject, Renderer = renderer, Start = Time.time, Duration = seconds, Color = color,
                FromScale = fromSize / extent, ToScale = toSize / extent,
            });
        }

        /// <summary>
        /// Adds a damage-number label at a point jittered by up to 10 units, so stacked hits do not
        /// land exactly on top of each other. UpdateEffects moves the label and removes it.
        /// </summary>
        void Float(Vector2 at, string text, Color color)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("damage-number");
            label.style.color = color;
            labelLayer.Add(label);
            floating.Add(new FloatingText { Label = label, World = at + UnityEngine.Random.insideUnitCircle * 10f, Start = Time.time });
        }

        /// <summary>
        /// Public entry point for showing a floating message with the same animation.
        /// </summary>
        public void FloatText(Vector2 world, string text, Color color) => Float(world, text, color);
    }
}
