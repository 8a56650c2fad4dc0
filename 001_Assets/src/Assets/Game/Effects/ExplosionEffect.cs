using Solrivio.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Solrivio.Game
{
    // Draws an explosion from pooled cubes and cards: a fireball burst of additive cubes that
    // grow and fade, a cloud of grey smoke cubes that rise and dissolve, and scorch cards laid
    // on the floor under the blast.
    public sealed class ExplosionEffect
    {
        public const int FirePoolSize = 16;
        public const int SmokeCap = 30;
        public const int ScorchPoolSize = 4;
        public const int ScorchCards = 3;

        // The fireball grows from 0.6 of its size to full over the first fifth of its life,
        // then shrinks; it glows fully for the first 30% and then fades.
        public const float FirePeak = 0.2f;
        public const float FireStartScale = 0.6f;
        public const float FireHold = 0.3f;

        public const float SmokeOpacity = 0.4f;
        public const float SmokeTiltMin = 18f;
        public const float SmokeTiltMax = 40f;
        public const float SmokeGreyMin = 0.4f;
        public const float SmokeGreyMax = 0.64f;
        public const float SmokeSizeMin = 0.3f;
        public const float SmokeSizeMax = 0.55f;

        public const float SmokeNearHidden = 0.6f;
        public const float SmokeNearClear = 3f;
        public const float FireLiftHidden = 2f;
        public const float FireLiftClear = 4f;

        public const float FireSpreadMin = 0.35f;   // how far an outer ball may start
        public const float FireSpreadMax = 0.9f;    // out of the point in general

        public const float SmokeFadeIn = 0.1f;
        public const float SmokeFadeOut = 0.4f;
        public const float SmokeStartScale = 0.55f;
        public const float SmokeEndScale = 1.1f;
        public const float ScorchHold = 0.5f;
        public const float ScorchOpacity = 0.8f;
        public int SmokeCubes = 10;
        public float SmokeSeconds = 2f;
        public float ScorchSeconds = 10f;
        public float ScorchSize = 1.7f;

        readonly EffectRing _fire = new EffectRing(FirePoolSize);
        readonly EffectRing _smoke = new EffectRing(SmokeCap);
        readonly EffectRing _scorch = new EffectRing(ScorchPoolSize);

        GameObject[] _fireObjects;
        Transform[] _fireTransforms;
        MeshRenderer[] _fireRenderers;
        Vector3[] _fireVelocity;
        Vector3[] _fireSpin;
        float[] _fireSize;
        Color[] _fireColor;
        float[] _fireLift;
        float[] _fireNearLift;

        GameObject[] _smokeObjects;
        Transform[] _smokeTransforms;
        MeshRenderer[] _smokeRenderers;
        Vector3[] _smokeVelocity;
        float[] _smokeDelay;
        float[] _smokeSize;
        float[] _smokeSpin;
        Color[] _smokeColor;

        GameObject[] _scorchObjects;
        MeshRenderer[] _scorchRenderers;
        Color[] _scorchColor;

        MaterialPropertyBlock _block;

        // The camera the effect is seen from; particles close to it are faded out.
        public Transform Viewer;

        public EffectRing Smoke => _smoke;
        public int LiveSmoke => _smoke.LiveCount();

        // Builds the pools under root. The cube materials default to the card materials when
        // none are given.
        public void Build(Transform root, Material additive, Material alpha, MaterialPropertyBlock block, Material additiveCube = null, Material alphaCube = null)
        {
            _block = block;
            if (additiveCube == null) additiveCube = additive;
            if (alphaCube == null) alphaCube = alpha;

            _fireObjects = new GameObject[FirePoolSize];
            _fireTransforms = new Transform[FirePoolSize];
            _fireRenderers = new MeshRenderer[FirePoolSize];
            _fireVelocity = new Vector3[FirePoolSize];
            _fireSpin = new Vector3[FirePoolSize];
            _fireSize = new float[FirePoolSize];
            _fireColor = new Color[FirePoolSize];
            _fireLift = new float[FirePoolSize];
            _fireNearLift = new float[FirePoolSize];
            for (int i = 0; i < FirePoolSize; i++)
            {
                var mesh = Cube(root, "Fireball Cube " + i, additiveCube);
                _fireObjects[i] = mesh.gameObject;
                _fireTransforms[i] = mesh.transform;
                _fireRenderers[i] = mesh;
            }

            _smokeObjects = new GameObject[SmokeCap];
            _smokeTransforms = new Transform[SmokeCap];
            _smokeRenderers = new MeshRenderer[SmokeCap];
            _smokeVelocity = new Vector3[SmokeCap];
            _smokeDelay = new float[SmokeCap];
            _smokeSize = new float[SmokeCap];
            _smokeSpin = new float[SmokeCap];
            _smokeColor = new Color[SmokeCap];
            for (int i = 0; i < SmokeCap; i++)
            {
                var mesh = Cube(root, "Smoke Cube " + i, alphaCube);
                _smokeObjects[i] = mesh.gameObject;
                _smokeTransforms[i] = mesh.transform;
                _smokeRenderers[i] = mesh;
            }

            int scorchMeshes = ScorchPoolSize * ScorchCards;
            _scorchObjects = new GameObject[scorchMeshes];
            _scorchRenderers = new MeshRenderer[scorchMeshes];
            _scorchColor = new Color[scorchMeshes];
            for (int i = 0; i < scorchMeshes; i++)
            {
                var mesh = ImpactMarks.Card(root, "Scorch Card " + i, alpha);
                _scorchObjects[i] = mesh.gameObject;
                _scorchRenderers[i] = mesh;
            }
        }

        static MeshRenderer Cube(Transform root, string name, Material material)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            ImpactMarks.DropCollider(go);
            go.transform.SetParent(root, false);
            var mesh = go.GetComponent<MeshRenderer>();
            mesh.sharedMaterial = EffectTint.Own(material);
            mesh.shadowCastingMode = ShadowCastingMode.Off;
            mesh.receiveShadows = false;
            go.SetActive(false);
            return mesh;
        }

        // Spawns count fireball cubes around point. nearBrightness is the glow used when the
        // ball is close to the viewer; by default it is the same as brightness.
        public void SpawnBurst(
            Vector3 point, Color inner, Color outer, int count, float radius, float seconds,
            float brightness, float nearBrightness = -1f)
        {
            if (nearBrightness < 0f) nearBrightness = brightness;
            if (_fireObjects == null) return;
            for (int i = 0; i < count; i++)
            {
                int ball = _fire.Claim(seconds * Random.Range(0.8f, 1.1f));

                // Upward-weighted sphere that still throws sideways, so the head widens
                // rather than lifting off in one direction.
                var dir = (Random.onUnitSphere + Vector3.up * 0.35f).normalized;
                if (dir.y < 0f) dir.y = -dir.y;
                float size = radius * Random.Range(0.55f, 0.95f);

                var t = _fireTransforms[ball];
                // Lifted by half its size so the ball does not start inside the floor.
                float clear = Mathf.Max(0.15f, size * 0.5f);
                t.SetPositionAndRotation(
                    point + Vector3.up * clear + dir * (radius * Random.Range(FireSpreadMin, FireSpreadMax)),
                    Random.rotation);

                // Starts at 3/5 and grows to full.
                float scale = size * FireStartScale;
                t.localScale = new Vector3(scale, scale, scale);

                // Drift so the burst rides up and off.
                _fireVelocity[ball] = dir * (radius * Random.Range(2.5f, 4.5f));

                // Each one tumbles on its own axis.
                _fireSpin[ball] = Random.onUnitSphere * Random.Range(90f, 300f);
                _fireSize[ball] = size;
                var colour = Color.Lerp(inner, outer, Random.value);
                colour.a = 1f;
                _fireColor[ball] = colour;
                _fireLift[ball] = brightness;
                _fireNearLift[ball] = nearBrightness;
                float lift = brightness;
                float alpha = 1f;

                // Right away, so a ball spawned next to the viewer is faded from its first frame.
                if (Viewer != null)
                {
                    float distance = (t.position - Viewer.position).magnitude - scale * 0.5f;
                    lift = FireNearGlow(distance, brightness, nearBrightness);
                    alpha = FireNearFade(distance);
                }

                colour *= lift;
                colour.a = alpha;
                EffectTint.Set(_fireRenderers[ball], colour, _block);
                _fireObjects[ball].SetActive(true);
            }
        }

        // Spawns a cloud of SmokeCubes grey cubes at point. Each one stays hidden until its
        // own short delay has run.
        public void SpawnSmoke(Vector3 point)
        {
            if (_smokeObjects == null) return;

            // One drift for the whole cloud, so it departs as one.
            var vent = Random.insideUnitCircle * 0.35f;
            for (int i = 0; i < SmokeCubes; i++)
            {
                float stagger = Random.Range(0.05f, 0.2f);
                int puff = _smoke.Claim(stagger + SmokeSeconds * Random.Range(0.85f, 1.15f));

                // Out of the point as well as up, so the cloud spreads instead of
                // travelling as a column.
                var ring = Random.insideUnitCircle;
                var outward = new Vector3(ring.x, 0f, ring.y);
                var t = _smokeTransforms[puff];
                float tiltA = Random.Range(SmokeTiltMin, SmokeTiltMax) * (Random.value < 0.5f ? -1f : 1f);
                float tiltB = Random.Range(SmokeTiltMin, SmokeTiltMax) * (Random.value < 0.5f ? -1f : 1f);
                t.SetPositionAndRotation(
                    point + outward * 0.6f + Vector3.up * Random.Range(0.2f, 0.8f),
                    Quaternion.Euler(tiltA, Random.Range(0f, 90f), tiltB));

                // No scale until it has had its delay.
                t.localScale = Vector3.zero;
                _smokeVelocity[puff] = outward * 0.5f + new Vector3(vent.x, Random.Range(0.7f, 1.3f), vent.y);

                float size = Random.Range(SmokeSizeMin, SmokeSizeMax);
                float spin = Random.Range(-40f, 40f);

                // Alternating darker and lighter greys, so the cloud has two tones to it.
                float span = SmokeGreyMax - SmokeGreyMin;
                float grey = (i & 1) == 0
                    ? Random.Range(SmokeGreyMin, SmokeGreyMin + span * 0.4f)
                    : Random.Range(SmokeGreyMax - span * 0.4f, SmokeGreyMax);
                var colour = new Color(grey, grey, grey * 0.97f, 0f);

                _smokeDelay[puff] = stagger;
                _smokeSize[puff] = size;
                _smokeSpin[puff] = spin;
                _smokeColor[puff] = colour;
                _smokeObjects[puff].SetActive(false);
            }
        }

        // Lays a scorch mark of three cards on the floor under point: a full-size card in the
        // middle and two smaller ones around it. Returns false when there is no floor.
        public bool SpawnScorch(CollisionWorld world, Vector3 point)
        {
            if (_scorchObjects == null) return false;
            Vector3 ground;
            Vector3 normal;
            if (!TryFindGround(world, point, out ground, out normal)) return false;

            int mark = _scorch.Claim(ScorchSeconds);
            float turn = Random.Range(0f, 90f);
            var face = ImpactMarks.FaceRotation(normal, turn);
            var across = face * Vector3.right;
            var along = face * Vector3.up;
            for (int card = 0; card < ScorchCards; card++)
            {
                int where = mark * ScorchCards + card;
                float size = card == 0 ? ScorchSize : ScorchSize * Random.Range(0.45f, 0.65f);
                var offset = card == 0
                    ? Vector3.zero
                    : (across * Random.Range(-1f, 1f) + along * Random.Range(-1f, 1f)).normalized * (ScorchSize * 0.4f);
                var t = _scorchObjects[where].transform;

                // Each card a little higher than the one before, so they do not fight.
                t.SetPositionAndRotation(
                    ground + normal * (0.01f + 0.004f * card) + offset,
                    ImpactMarks.FaceRotation(normal, turn + Random.Range(-25f, 25f)));
                t.localScale = new Vector3(size, size, size);
                float dark = card == 0 ? 0.06f : 0.1f;
                var colour = new Color(dark, dark * 0.95f, dark * 0.9f, ScorchOpacity);
                _scorchColor[where] = colour;
                EffectTint.Set(_scorchRenderers[where], colour, _block);
                _scorchObjects[where].SetActive(true);
            }
            return true;
        }

        public void Tick(float dt)
        {
            if (_fireObjects == null) return;
            for (int i = 0; i < FirePoolSize; i++)
            {
                if (!_fire.Alive(i)) continue;
                if (!_fire.Step(i, dt))
                {
                    _fireObjects[i].SetActive(false);
                    continue;
                }
                float age = _fire.Age(i);
                float life = _fire.MaxLife[i];

                // Eased back so the last of the drift is a settle rather than a stop.
                var velocity = _fireVelocity[i] * (1f - Mathf.Min(0.9f, 7f * dt));
                _fireVelocity[i] = velocity;
                var t = _fireTransforms[i];
                t.position += velocity * dt;
                t.Rotate(_fireSpin[i] * dt, Space.Self);
                float scale = _fireSize[i] * FireballScale(age, life);
                t.localScale = new Vector3(scale, scale, scale);

                float glow = FireballGlow(age, life);
                float lift = _fireLift[i];
                float after = glow;
                if (Viewer != null)
                {
                    float distance = (t.position - Viewer.position).magnitude - scale * 0.5f;
                    lift = FireNearGlow(distance, _fireLift[i], _fireNearLift[i]);
                    after = glow * FireNearFade(distance);
                }
                Color colour = _fireColor[i] * (glow * lift);
                colour.a = after;
                EffectTint.Set(_fireRenderers[i], colour, _block);
            }

            for (int i = 0; i < SmokeCap; i++)
            {
                if (!_smoke.Alive(i)) continue;
                if (!_smoke.Step(i, dt))
                {
                    _smokeObjects[i].SetActive(false);
                    continue;
                }
                float age = _smoke.Age(i);
                float life = _smoke.MaxLife[i];
                // Not drawn until its own delay has run, so the puffs come up one after
                // another instead of all at once.
                float grow = age - _smokeDelay[i];
                if (grow < 0f) continue;

                // Over its delayed age, so a late puff gets the same shape as the rest.
                float now = life - _smokeDelay[i];
                if (!_smokeObjects[i].activeSelf) _smokeObjects[i].SetActive(true);
                Vector3 velocity = _smokeVelocity[i];
                velocity *= 1f - Mathf.Min(0.9f, 0.6f * dt);
                _smokeVelocity[i] = velocity;
                var t = _smokeTransforms[i];
                t.position += velocity * dt;
                t.Rotate(0f, _smokeSpin[i] * dt, 0f, Space.World);
                float scale = _smokeSize[i] * SmokeScale(grow, now);
                t.localScale = new Vector3(scale, scale, scale);
                var colour = _smokeColor[i];
                colour.a = SmokeAlpha(grow, now);

                // Smoke close to the viewer is faded out, so it does not fill the screen.
                if (Viewer != null) colour.a *= SmokeNearFade((t.position - Viewer.position).magnitude - scale * 0.5f);
                EffectTint.Set(_smokeRenderers[i], colour, _block);
            }

            for (int i = 0; i < ScorchPoolSize; i++)
            {
                if (!_scorch.Alive(i)) continue;
                if (!_scorch.Step(i, dt))
                {
                    for (int card = 0; card < ScorchCards; card++) _scorchObjects[i * ScorchCards + card].SetActive(false);
                    continue;
                }
                float age = _scorch.Age(i);
                float life = _scorch.MaxLife[i];
                if (age < life * ScorchHold) continue;
                float alpha = ScorchAlpha(age, life);
                for (int card = 0; card < ScorchCards; card++)
                {
                    int where = i * ScorchCards + card;
                    var colour = _scorchColor[where];
                    colour.a *= alpha;
                    EffectTint.Set(_scorchRenderers[where], colour, _block);
                }
            }
        }

        // Removes the fireballs and smoke still in the air; scorch marks stay.
        public void ClearAirborne()
        {
            if (_fireObjects == null) return;
            for (int i = 0; i < FirePoolSize; i++)
            {
                if (!_fire.Alive(i)) continue;
                _fire.Kill(i);
                _fireObjects[i].SetActive(false);
            }
            for (int i = 0; i < SmokeCap; i++)
            {
                if (!_smoke.Alive(i)) continue;
                _smoke.Kill(i);
                _smokeObjects[i].SetActive(false);
            }
        }

        // Shows every pooled object once at the given point and scale, so the renderer has
        // drawn each material before a real explosion needs it. EndWarmUp hides them again.
        public void WarmUp(Vector3 at, Vector3 small)
        {
            if (_fireObjects == null) return;
            for (int i = 0; i < FirePoolSize; i++) Show(_fireObjects[i], at, small);
            for (int i = 0; i < SmokeCap; i++) Show(_smokeObjects[i], at, small);
            for (int i = 0; i < _scorchObjects.Length; i++) Show(_scorchObjects[i], at, small);
        }

        static void Show(GameObject go, Vector3 at, Vector3 small)
        {
            go.transform.position = at;
            go.transform.localScale = small;
            go.SetActive(true);
        }

        // Hides what WarmUp showed, keeping the particles that were claimed since and are
        // meant to be visible.
        public void EndWarmUp()
        {
            if (_fireObjects == null) return;
            for (int i = 0; i < FirePoolSize; i++)
            {
                if (_fire.Alive(i) || !_fireObjects[i].activeSelf) continue;
                _fireObjects[i].SetActive(false);
            }
            for (int i = 0; i < SmokeCap; i++)
            {
                if (!_smokeObjects[i].activeSelf) continue;

                // A live puff past its delay is drawn; anything else goes back to hidden.
                if (_smoke.Alive(i) && _smoke.Age(i) >= _smokeDelay[i]) continue;
                _smokeObjects[i].SetActive(false);
            }
            for (int i = 0; i < ScorchPoolSize; i++)
            {
                if (_scorch.Alive(i)) continue;
                for (int card = 0; card < ScorchCards; card++) _scorchObjects[i * ScorchCards + card].SetActive(false);
            }
        }

        // Grows from FireStartScale to full over the first FirePeak of its life, then shrinks
        // linearly to nothing at the end.
        public static float FireballScale(float age, float life)
        {
            if (life <= 0f || age >= life) return 0f;
            float normalized = age <= 0f ? 0f : age / life;
            if (normalized < FirePeak) return Mathf.Lerp(FireStartScale, 1f, normalized / FirePeak);

            return (1f - (normalized - FirePeak) / (1f - FirePeak));
        }

        // Full glow for the first 30% of its life, then a linear fade to nothing.
        public static float FireballGlow(float age, float life)
        {
            if (life <= 0f || age >= life) return 0f;
            float normalized = age <= 0f ? 0f : age / life;
            if (normalized <= FireHold) return 1f;
            return 1f - (normalized - FireHold) / (1f - FireHold);
        }

        // Fades in over the first tenth, holds until 40% of its life, then fades out.
        public static float SmokeAlpha(float age, float life)
        {
            if (life <= 0f || age >= life || age < 0f) return 0f;
            float normalized = age / life;
            if (normalized < SmokeFadeIn) return SmokeOpacity * (normalized / SmokeFadeIn);
            if (normalized <= SmokeFadeOut) return SmokeOpacity;
            return SmokeOpacity * (1f - (normalized - SmokeFadeOut) / (1f - SmokeFadeOut));
        }

        // Nothing closer than 0.6 is drawn, fully drawn from 3 on, smoothstep between.
        public static float SmokeNearFade(float distance)
        {
            float t = Mathf.Clamp01((distance - SmokeNearHidden) / (SmokeNearClear - SmokeNearHidden));
            return t * t * (3f - 2f * t);
        }

        public static float FireNearFade(float distance)
        {
            return SmokeNearFade(distance);
        }

        // Within 2 of the viewer the glow is the lower of lift and nearLift, from 4 on it is
        // lift, smoothstep between; the near fade applies on top.
        public static float FireNearGlow(float distance, float lift, float nearLift)
        {
            float t = Mathf.Clamp01((distance - FireLiftHidden) / (FireLiftClear - FireLiftHidden));
            float towardNear = lift < nearLift ? lift : nearLift;
            return FireNearFade(distance) * Mathf.Lerp(towardNear, lift, t * t * (3f - 2f * t));
        }

        // Eases out from SmokeStartScale to SmokeEndScale over its life.
        public static float SmokeScale(float age, float life)
        {
            if (life <= 0f) return SmokeEndScale;
            float normalized = Mathf.Clamp01(age / life);
            float eased = 1f - (1f - normalized) * (1f - normalized);
            return Mathf.Lerp(SmokeStartScale, SmokeEndScale, eased);
        }

        // Holds over the first half of its life and fades to nothing over the rest.
        public static float ScorchAlpha(float age, float life)
        {
            if (life <= 0f || age >= life) return 0f;
            float normalized = age <= 0f ? 0f : age / life;
            if (normalized <= ScorchHold) return 1f;
            return 1f - (normalized - ScorchHold) / (1f - ScorchHold);
        }

        // Needs a floor to land on, so a blast in the air does not get a floating mark.
        public static bool TryFindGround(CollisionWorld world, Vector3 point, out Vector3 ground, out Vector3 normal)
        {
            ground = point;
            normal = Vector3.up;

            // Checks for a floor from a little above the point down to a short way below it.
            Vector3 surface;
            Vector3 face;
            int owner;
            if (!ImpactMarks.TryRay(world, point + Vector3.up * 0.4f, Vector3.down, 1.6f, out surface, out face, out owner))
                return false;

            // A wall or a steep slope does not take the mark.
            if (face.y < 0.6f) return false;
            ground = surface;
            normal = face;
            return true;
        }
    }
}
