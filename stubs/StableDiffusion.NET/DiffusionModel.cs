// Stand-in for StableDiffusion.NET's DiffusionModel (the stable-diffusion.cpp runtime is not
// served here). Loading checks that the model files exist, as a real load would; GenerateImage
// draws a simple sprite computed from the prompt and seed (a shape with an outline and a few flat
// colours, on a coarse pixel grid, centred on white), or carries the init image through by
// Strength, and raises StableDiffusionCpp.Progress once per sample step. CPU only.
using HPPH;

namespace StableDiffusion.NET;

/// <summary>
/// Draws a sprite from a formula instead of running stable-diffusion.cpp. The negative prompt,
/// guidance, sampler, LoRA multipliers, thread count and VAE tiling all steer a real render but are
/// ignored here, and LoRA files are only checked for existence.
/// </summary>
public sealed class DiffusionModel : IDisposable
{
    private bool _disposed;

    public DiffusionModel(DiffusionModelParameter parameter)
    {
        string main = parameter.ModelPath.Length > 0 ? parameter.ModelPath : parameter.DiffusionModelPath;
        if (main.Length == 0)
        {
            throw new ArgumentException("No model path given.", nameof(parameter));
        }

        foreach (string path in new[] { main, parameter.VaePath, parameter.LLMPath })
        {
            if (path.Length > 0 && !File.Exists(path))
            {
                throw new FileNotFoundException("Model file not found.", path);
            }
        }
    }

    public Image<ColorRGB>? GenerateImage(ImageGenerationParameter parameter)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        foreach (Lora lora in parameter.Loras)
        {
            if (!File.Exists(lora.Path))
            {
                throw new FileNotFoundException("LoRA file not found.", lora.Path);
            }
        }

        int w = parameter.Width, h = parameter.Height;
        int steps = Math.Max(1, parameter.SampleParameter.SampleSteps);
        byte[] rgb = DrawSprite(parameter.Prompt, parameter.Seed, w, h);
        // These events all fire back to back once the picture is already drawn, whereas the real
        // runtime raises each one as its sampler finishes that step.
        for (int step = 1; step <= steps; step++)
        {
            StableDiffusionCpp.RaiseProgress(step, steps);
        }

        // A real img2img run noises the init image and denoises it for a share of the steps set by
        // Strength; this stub only cross-fades the new render over a nearest-neighbour resample of
        // the init image.
        if (parameter.InitImage is { } init)
        {
            // img2img: Strength 0 keeps the init image, 1 replaces it with the new render.
            float s = Math.Clamp(parameter.Strength, 0f, 1f);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    ColorRGB p = init[x * init.Width / w, y * init.Height / h];
                    int i = ((y * w) + x) * 3;
                    rgb[i] = Mix(p.R, rgb[i], s);
                    rgb[i + 1] = Mix(p.G, rgb[i + 1], s);
                    rgb[i + 2] = Mix(p.B, rgb[i + 2], s);
                }
            }
        }

        return Image<ColorRGB>.Create(rgb, w, h, w * 3);
    }

    public void Dispose() => _disposed = true;

    private static byte Mix(byte from, byte to, float s) => (byte)Math.Round(from + ((to - from) * s));

    private static byte[] DrawSprite(string prompt, long seed, int w, int h)
    {
        // The prompt picks the silhouette, the seed the colours.
        uint hash = 2166136261;
        foreach (char c in prompt)
        {
            hash = (hash ^ c) * 16777619;
        }

        var random = new Random(unchecked((int)seed ^ (int)(seed >> 32)));
        double exponent = new[] { 1.0, 2.0, 4.0 }[hash % 3];
        double aspectX = 0.7 + (((hash >> 4) % 4) * 0.1);
        double aspectY = 0.7 + (((hash >> 8) % 4) * 0.1);
        (byte R, byte G, byte B) body = FromHue(random.NextDouble() * 360, 0.55 + (random.NextDouble() * 0.3), 0.75 + (random.NextDouble() * 0.2));
        (byte R, byte G, byte B) shade = Scale(body, 0.7);
        (byte R, byte G, byte B) light = ((byte)((body.R + 255) / 2), (byte)((body.G + 255) / 2), (byte)((body.B + 255) / 2));
        (byte R, byte G, byte B) outline = Scale(body, 0.25);

        // A coarse grid of 64 cells on the short side, like a pixel-art render.
        int cell = Math.Max(1, Math.Min(w, h) / 64);
        int gw = w / cell, gh = h / cell;
        double cx = gw / 2.0, cy = gh / 2.0, rx = gw * 0.3 * aspectX, ry = gh * 0.3 * aspectY;
        bool Inside(int lx, int ly)
        {
            double u = Math.Abs((lx + 0.5 - cx) / rx), v = Math.Abs((ly + 0.5 - cy) / ry);
            return Math.Pow(u, exponent) + Math.Pow(v, exponent) <= 1;
        }

        byte[] rgb = new byte[w * h * 3];
        Array.Fill(rgb, (byte)255);
        for (int ly = 0; ly < gh; ly++)
        {
            for (int lx = 0; lx < gw; lx++)
            {
                (byte R, byte G, byte B) color;
                if (Inside(lx, ly))
                {
                    double v = (ly + 0.5 - cy) / ry;
                    color = v > 0.35 ? shade : v < -0.5 ? light : body;
                }
                else if (Inside(lx - 1, ly) || Inside(lx + 1, ly) || Inside(lx, ly - 1) || Inside(lx, ly + 1))
                {
                    color = outline;
                }
                else
                {
                    continue;
                }

                for (int y = ly * cell; y < (ly + 1) * cell; y++)
                {
                    for (int x = lx * cell; x < (lx + 1) * cell; x++)
                    {
                        int i = ((y * w) + x) * 3;
                        rgb[i] = color.R;
                        rgb[i + 1] = color.G;
                        rgb[i + 2] = color.B;
                    }
                }
            }
        }

        return rgb;
    }

    private static (byte R, byte G, byte B) Scale((byte R, byte G, byte B) c, double f) =>
        ((byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));

    private static (byte R, byte G, byte B) FromHue(double hue, double saturation, double value)
    {
        double c = value * saturation, x = c * (1 - Math.Abs((hue / 60 % 2) - 1)), m = value - c;
        (double r, double g, double b) = (int)(hue / 60) switch
        {
            0 => (c, x, 0d),
            1 => (x, c, 0d),
            2 => (0d, c, x),
            3 => (0d, x, c),
            4 => (x, 0d, c),
            _ => (c, 0d, x),
        };
        return ((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }
}
