/*
 * Simulates a pool of decorative falling sprites for one effect on a fixed-size canvas. Create
 * fills the pool from a fixed seed, so identical arguments give an identical starting layout. For
 * each frame the renderer calls Advance with the elapsed seconds and then draws Particles by
 * ImageKey, position, rotation and alpha. Particles that fall off the bottom are recycled to the
 * top, so the count never changes after Create, and Clone snapshots the pool while sharing the
 * random source.
 */
using System;
using System.Collections.Generic;
using PelbeTro.Models;

namespace PelbeTro.Service.VideoRender
{
    /// <summary>
    /// Mutable state of one sprite; X is recomputed from BaseX plus sway on every step and is never
    /// integrated directly.
    /// </summary>
    public sealed class VideoParticle
    {
        public string ImageKey { get; init; } = string.Empty;
        public double Size { get; set; }
        public double BaseX { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double SpeedPerSecond { get; set; }
        public double HorizontalDriftSpeed { get; set; }
        public double SwayAmplitude { get; set; }
        public double SwayFrequency { get; set; }
        public double SwayPhase { get; set; }
        public double Rotation { get; set; }
        public double RotationSpeedPerSecond { get; set; }
        public double Alpha { get; set; }
    }

    public sealed class ParticleField
    {
        /// <summary>
        /// 把"每动画周期"的速率/角速度换算成"每秒"速率的倍率（20 周期/秒）。
        /// </summary>
        private const double LegacyTicksPerSecond = 20.0;
        /// <summary>
        /// Every Create seeds from this constant, so the same effect, canvas, count and scales
        /// always draw the same sequence and place particles identically.
        /// </summary>
        private const int RandomSeed = 20240913;

        private readonly List<VideoParticle> _particles = new();
        private readonly Random _random;
        private readonly double _canvasWidth;
        private readonly double _canvasHeight;
        private readonly double _speedScale;

        private ParticleField(EffectType effect, double canvasWidth, double canvasHeight, double speedScale, int randomSeed)
        {
            Effect = effect;
            _canvasWidth = canvasWidth;
            _canvasHeight = canvasHeight;
            _speedScale = speedScale;
            _random = new Random(randomSeed);
        }

        // 用共享 Random 实例（不重新 seed），供 Clone 使用。
        private ParticleField(EffectType effect, double canvasWidth, double canvasHeight, double speedScale, Random sharedRandom)
        {
            Effect = effect;
            _canvasWidth = canvasWidth;
            _canvasHeight = canvasHeight;
            _speedScale = speedScale;
            _random = sharedRandom;
        }

        public EffectType Effect { get; }

        public IReadOnlyList<VideoParticle> Particles => _particles;

        public bool IsEmpty => _particles.Count == 0;

        /// <summary>
        /// 返回当前粒子池的 deep clone 副本；副本与原池共享同一个 Random 实例。
        /// </summary>
        public ParticleField Clone()
        {
            // Passing _random rather than a seed makes the copy and the original draw from one
            // sequence, so advancing either changes where the other's later respawns land.
            var copy = new ParticleField(Effect, _canvasWidth, _canvasHeight, _speedScale, _random);
            foreach (var p in _particles)
            {
                // Each particle is copied field by field into a new VideoParticle, so advancing
                // the copy leaves the original's particles untouched.
                copy._particles.Add(new VideoParticle
                {
                    ImageKey = p.ImageKey,
                    Size = p.Size,
                    BaseX = p.BaseX,
                    X = p.X,
                    Y = p.Y,
                    SpeedPerSecond = p.SpeedPerSecond,
                    HorizontalDriftSpeed = p.HorizontalDriftSpeed,
                    SwayAmplitude = p.SwayAmplitude,
                    SwayFrequency = p.SwayFrequency,
                    SwayPhase = p.SwayPhase,
                    Rotation = p.Rotation,
                    RotationSpeedPerSecond = p.RotationSpeedPerSecond,
                    Alpha = p.Alpha,
                });
            }
            return copy;
        }

        public static ParticleField Create(EffectType effect, double canvasWidth, double canvasHeight, int count, double speedScale, double uiScale)
        {
            var field = new ParticleField(effect, canvasWidth, canvasHeight, speedScale, RandomSeed);

            // None, a zero or negative count, or an effect with no image all return an empty
            // field, which IsEmpty reports and Advance skips.
            if (effect == EffectType.None || count <= 0)
            {
                return field;
            }

            if (!ImageResourceMap.TryGetValue(effect, out var imageKey))
            {
                return field;
            }

            for (var i = 0; i < count; i++)
            {
                // Random draws happen in a fixed order per particle (size, x, y, then each
                // initializer value top to bottom), so adding, removing or reordering a draw
                // shifts the layout of every later particle.
                var size = field.NextSize(effect) * uiScale;
                var x = field._random.NextDouble() * canvasWidth;
                var y = field._random.NextDouble() * canvasHeight;
                // Speeds are per-tick values turned into pixels per second: a Snow draw of 3.0
                // with speedScale and uiScale of 1 gives 3.0 × 20 = 60 px/s. Drift lies within ±20
                // px/s × uiScale, and Snow spins up to ±1 degree per tick, so up to 20 degrees per
                // second.
                field._particles.Add(new VideoParticle
                {
                    ImageKey = imageKey,
                    Size = size,
                    BaseX = x,
                    X = x,
                    Y = y,
                    SpeedPerSecond = field.NextSpeed(effect) * LegacyTicksPerSecond * speedScale * uiScale,
                    HorizontalDriftSpeed = ((field._random.NextDouble() - 0.5) * 40.0 * uiScale),
                    SwayAmplitude = (15.0 + field._random.NextDouble() * 30.0) * uiScale,
                    SwayFrequency = 0.004 + field._random.NextDouble() * 0.004,
                    SwayPhase = field._random.NextDouble() * Math.PI * 2.0,
                    Rotation = field._random.NextDouble() * 360.0,
                    RotationSpeedPerSecond = ((field._random.NextDouble() - 0.5) * NextRotationSpeed(field, effect)) * LegacyTicksPerSecond,
                    Alpha = 0.7 + field._random.NextDouble() * 0.3,
                });
            }

            return field;
        }

        /// <summary>
        /// 推进 <paramref name="dtSeconds"/> 秒。速度均为"每秒"速率，
        /// 使用 Euler 积分：X/Y 改变 = v * dt。
        /// </summary>
        public void Advance(double dtSeconds)
        {
            // A zero or negative step leaves every particle unchanged, so frames passing dt = 0
            // move nothing.
            if (_particles.Count == 0 || dtSeconds <= 0)
            {
                return;
            }

            for (var i = 0; i < _particles.Count; i++)
            {
                var particle = _particles[i];
                // Each step adds velocity × dt, so at 60 px/s and 30 fps (dt ≈ 0.0333) Y grows by
                // 2 px per frame, and one second of video covers the same distance at any frame
                // rate.
                particle.Y += particle.SpeedPerSecond * dtSeconds;
                particle.BaseX += particle.HorizontalDriftSpeed * dtSeconds;
                particle.Rotation += particle.RotationSpeedPerSecond * dtSeconds;
                // Sway depends on Y, not time: the sine advances SwayFrequency radians per pixel
                // fallen, so a frequency of 0.006 over a 100 px fall moves it 0.6 rad. BaseX must
                // be updated before this line for drift to show in X.
                particle.X = particle.BaseX + Math.Sin(particle.Y * particle.SwayFrequency + particle.SwayPhase) * particle.SwayAmplitude;

                var margin = 40.0;
                // A particle counts as gone only once Y passes the canvas height by the 40 px
                // margin; it is then reused with a fresh height and horizontal state rather than
                // removed.
                if (particle.Y > _canvasHeight + margin)
                {
                    // The new Y lies in (-120, -20], above the top edge, and the 100 px spread
                    // makes particles recycled on the same step re-enter at different times.
                    particle.Y = -20.0 - (_random.NextDouble() * 100.0);
                    particle.BaseX = _random.NextDouble() * _canvasWidth;
                    particle.X = particle.BaseX;
                    particle.SwayPhase = _random.NextDouble() * Math.PI * 2.0;
                    // Unlike Create, which uses uiScale, respawned drift scales with _canvasWidth
                    // / 411.0, so on an 822 px wide canvas it spans ±40 px/s.
                    particle.HorizontalDriftSpeed = ((_random.NextDouble() - 0.5) * 40.0 * (_canvasWidth / VideoRenderOptions.ReferenceDpWidth));
                }

                // The wrap lands 20 px inside the margin (-20 or width + 20), so a wrapped
                // particle is not wrapped back unless it drifts more than 20 px in one step.
                if (particle.BaseX < -margin)
                {
                    particle.BaseX = _canvasWidth + 20.0;
                }
                else if (particle.BaseX > _canvasWidth + margin)
                {
                    particle.BaseX = -20.0;
                }
            }
        }

        /// <summary>
        /// Returns null for any effect missing from ImageResourceMap, including None.
        /// </summary>
        public static string? GetImageKey(EffectType effect)
        {
            return ImageResourceMap.TryGetValue(effect, out var key) ? key : null;
        }

        private double NextSize(EffectType effect)
        {
            // Random.Next excludes its upper bound, so Snow sizes are 20 to 39 before uiScale;
            // effects without a case, such as the emoji ones, use 20 to 34.
            return effect switch
            {
                EffectType.Snow => _random.Next(20, 40),
                EffectType.Flowers => _random.Next(25, 45),
                EffectType.Leaves => _random.Next(22, 38),
                EffectType.Money => _random.Next(30, 50),
                EffectType.Hearts => _random.Next(20, 35),
                EffectType.Stars => _random.Next(18, 32),
                EffectType.Bubbles => _random.Next(15, 35),
                EffectType.Confetti => _random.Next(10, 20),
                EffectType.Petals => _random.Next(18, 32),
                EffectType.Diamonds => _random.Next(25, 42),
                EffectType.Coins => _random.Next(28, 45),
                EffectType.Fireflies => _random.Next(15, 25),
                EffectType.Sparkles => _random.Next(8, 18),
                EffectType.Rainbow => _random.Next(20, 35),
                EffectType.Crystals => _random.Next(22, 40),
                _ => _random.Next(20, 35),
            };
        }

        private double NextSpeed(EffectType effect)
        {
            // Per-tick base speeds that Create multiplies by LegacyTicksPerSecond, speedScale and
            // uiScale; Sparkles draw from [3.5, 8.5) and Bubbles from [0.8, 2.6).
            return effect switch
            {
                EffectType.Snow => _random.NextDouble() * 3.0 + 1.5,
                EffectType.Flowers => _random.NextDouble() * 2.5 + 1.0,
                EffectType.Leaves => _random.NextDouble() * 3.2 + 1.8,
                EffectType.Money => _random.NextDouble() * 4.0 + 2.5,
                EffectType.Hearts => _random.NextDouble() * 2.2 + 1.2,
                EffectType.Stars => _random.NextDouble() * 3.5 + 2.0,
                EffectType.Bubbles => _random.NextDouble() * 1.8 + 0.8,
                EffectType.Confetti => _random.NextDouble() * 4.5 + 3.0,
                EffectType.Petals => _random.NextDouble() * 2.8 + 1.5,
                EffectType.Diamonds => _random.NextDouble() * 3.8 + 2.2,
                EffectType.Coins => _random.NextDouble() * 4.2 + 2.8,
                EffectType.Fireflies => _random.NextDouble() * 1.5 + 0.8,
                EffectType.Sparkles => _random.NextDouble() * 5.0 + 3.5,
                EffectType.Rainbow => _random.NextDouble() * 3.5 + 2.0,
                EffectType.Crystals => _random.NextDouble() * 3.0 + 1.8,
                _ => _random.NextDouble() * 3.0 + 1.5,
            };
        }

        /// <summary>
        /// 每种特效的旋转速度基调（每动画周期），调用方再乘以 LegacyTicksPerSecond。
        /// </summary>
        private static double NextRotationSpeed(ParticleField field, EffectType effect)
        {
            // Returns a fixed base without any draw; Create multiplies it by a value in [-0.5,
            // 0.5), so the base is the full width of the per-tick spin range.
            return effect switch
            {
                EffectType.Snow => 2.0,
                EffectType.Flowers => 1.0,
                EffectType.Leaves => 3.0,
                EffectType.Money => 4.0,
                EffectType.Hearts => 0.5,
                EffectType.Stars => 3.0,
                EffectType.Bubbles => 1.5,
                EffectType.Confetti => 5.0,
                EffectType.Petals => 2.0,
                EffectType.Diamonds => 4.0,
                EffectType.Coins => 6.0,
                EffectType.Fireflies => 0.2,
                EffectType.Sparkles => 8.0,
                EffectType.Rainbow => 2.5,
                EffectType.Crystals => 1.5,
                _ => 2.0,
            };
        }

        /// <summary>
        /// Effects missing from this map get no particles from Create and null from GetImageKey;
        /// the strings become each particle's ImageKey unchanged.
        /// </summary>
        private static readonly Dictionary<EffectType, string> ImageResourceMap = new()
        {
            { EffectType.Snow, "snow_flake.png" },
            { EffectType.Flowers, "cherry_blossom.png" },
            { EffectType.Leaves, "autumn_leaf.png" },
            { EffectType.Money, "gold_coin.png" },
            { EffectType.Hearts, "heart.png" },
            { EffectType.Stars, "star.png" },
            { EffectType.Bubbles, "bubble.png" },
            { EffectType.Confetti, "confetti.png" },
            { EffectType.Petals, "rose_petal.png" },
            { EffectType.Diamonds, "diamond.png" },
            { EffectType.Coins, "coin.png" },
            { EffectType.Fireflies, "firefly.png" },
            { EffectType.Sparkles, "sparkle.png" },
            { EffectType.Rainbow, "rainbow_particle.png" },
            { EffectType.Crystals, "crystal.png" },
            { EffectType.Pig, "pig_emo.png" },
            { EffectType.DogHead, "dog_head.png" },
            { EffectType.LaughCry, "laugh_cry.png" },
            { EffectType.Dog_GreenHat, "doggreenhat.png" },
            { EffectType.Grinning, "grinning.png" },
            { EffectType.Laugh, "laugh.png" },
        };
    }
}
