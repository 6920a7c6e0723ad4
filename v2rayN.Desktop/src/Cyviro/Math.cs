using System;

namespace v2rayN.Desktop.Views.Cyviro
{
    /// <summary>
    /// Примитивы step/smoothstep/mix в духе GLSL для покадровой анимации — общие для
    /// главной сцены и островка.
    /// </summary>
    public static class CyviroMath
    {
        public const double Tau = 6.283185307179586;

        /// <summary>Шаг симуляции: 120 Гц.</summary>
        public const double Dt = 1.0 / 120.0;

        /// <summary>
        /// 0.05 s is the largest frame step, equal to 6 simulation ticks.
        /// </summary>
        public const double MaxDt = 0.05;

        public static double Clamp(double x, double a, double b) => Math.Max(a, Math.Min(b, x));

        public static double Clamp01(double x) => Math.Max(0, Math.Min(1, x));

        public static double Lerp(double a, double b, double t) => a + (b - a) * t;

        public static double Smooth(double a, double b, double x)
        {
            // The case a == b divides by zero. The clamp then gives 0 or 1 for a non-zero
            // numerator and NaN at x == a.
            var t = Clamp((x - a) / (b - a), 0, 1);
            return t * t * (3 - 2 * t);
        }

        /// <summary>0→1→0: полуволна синуса на (0, 1), вне — 0.</summary>
        public static double Bump(double x) => x <= 0 || x >= 1 ? 0 : Math.Sin(Math.PI * x);

        /// <summary>Гладкий шум — несколько синусоид не в такт.</summary>
        public static double Noise(double t, double k = 0) =>
            (Math.Sin(t * 0.37 + k * 1.7) + Math.Sin(t * 0.611 + k * 2.9 + 1.3) * 0.7 + Math.Sin(t * 1.137 + k * 0.6 + 2.1) * 0.45) / 2.15;
    }

    /// <summary>Детерминированный ГПСЧ по сиду: значения в [0, 1).</summary>
    public sealed class Rng32
    {
        private int _a;

        public Rng32(int seed) => _a = seed;

        public double Next()
        {
            // All arithmetic wraps on purpose under unchecked, so the sequence is the same for a
            // given seed.
            _a = unchecked(_a + 0x6D2B79F5);
            int t = _a;
            t = unchecked((t ^ ((int)((uint)t >> 15))) * (t | 1));
            t ^= unchecked(t + ((t ^ ((int)((uint)t >> 7))) * (t | 61)));
            // The output is divided by 2^32, so the top value is strictly below 1.
            return unchecked((uint)(t ^ ((int)((uint)t >> 14)))) / 4294967296.0;
        }
    }

    /// <summary>Пружина с критическим затуханием: X тянется к цели T с частотой W.</summary>
    public sealed class Spring
    {
        public Spring(double x0, double w) { X = x0; T = x0; W = w; }

        public double X, V;

        public double T;

        public double W;

        public void Step(double dt)
        {
            var d = X - T;
            // This is the exact closed-form solution of a critically damped spring over dt, so it
            // stays stable at any step size, unlike an Euler step.
            double e = Math.Exp(-W * dt), m = V + W * d;
            X = T + (d + m * dt) * e;
            V = (V - m * W * dt) * e;
        }
    }
}
