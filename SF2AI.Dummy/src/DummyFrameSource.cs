/*
 * Each tick redraws a reused CPU pixel buffer, uploads it to a point-filtered texture, and raises
 * FrameUpdated. Every pixel first gets a base colour from its row band. Grid darkening, the red
 * scan column and the green border are then applied in turn, and each later layer overwrites the
 * ones before it. Dispose destroys the texture.
 */
using System;
using SF2AI.Core;
using UnityEngine;

namespace SF2AI.Dummy
{
    /// <summary>
    /// Synthesizes a 384×224 test frame: color bars, a greyscale ramp, a bar of 24 cells
    /// showing the frame counter bits, a 16 px grid, a red scan column that moves 2 px per
    /// frame, and a green border.
    /// </summary>
    public sealed class DummyFrameSource : IFrameSource, IDisposable
    {
        public const int Width = 384, Height = 224;
        public Texture2D Frame { get; }
        public event Action FrameUpdated;
        public long FrameNumber { get; private set; }

        private readonly Color32[] _pixels = new Color32[Width * Height];

        private static readonly Color32[] Bars = new[]
        {
            new Color32(235, 235, 235, 255),
            new Color32(235, 235,  16, 255),
            new Color32( 16, 235, 235, 255),
            new Color32( 16, 235,  16, 255),
            new Color32(235,  16, 235, 255),
            new Color32(235,  16,  16, 255),
            new Color32( 16,  16, 235, 255),
            new Color32( 16,  16,  16, 255),
        };

        public DummyFrameSource()
        {
            Frame = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "DummyFrame",
            };
        }

        public void Tick()
        {
            FrameNumber++;
            // Moves 2 px per frame and wraps at the width. For example, frame 200 gives 400 % 384
            // = 16, so columns 16 and 17 turn red.
            int scan = (int)(FrameNumber * 2 % Width);
            for (int y = 0; y < Height; y++)
            {
                // y counts from the top, and the row is flipped because texture rows start at the
                // bottom.
                int rowBase = (Height - 1 - y) * Width;
                for (int x = 0; x < Width; x++)
                {
                    Color32 c;
                    // Each of the 8 bars is 48 px wide, so x = 100 maps to 100 × 8 / 384 = bar 2.
                    if (y < 160) c = Bars[x * Bars.Length / Width];
                    else if (y < 192) { byte v = (byte)(x * 255 / (Width - 1)); c = new Color32(v, v, v, 255); }
                    else
                    {
                        // Twenty-four cells of 16 px fill the 384 px width exactly. Cell 0 shows
                        // bit 23 and cell 23 shows bit 0, so frame 5 lights cells 21 and 23.
                        int cell = x / 16;
                        c = cell < 24 && ((FrameNumber >> (23 - cell)) & 1) != 0
                            ? new Color32(255, 200, 0, 255) : new Color32(40, 40, 40, 255);
                    }
                    // Every 16th row and column is drawn at half brightness.
                    if (x % 16 == 0 || y % 16 == 0) c = new Color32((byte)(c.r / 2), (byte)(c.g / 2), (byte)(c.b / 2), 255);
                    if (x == scan || x == (scan + 1) % Width) c = new Color32(255, 0, 0, 255);
                    if (x == 0 || y == 0 || x == Width - 1 || y == Height - 1) c = new Color32(0, 255, 0, 255);
                    _pixels[rowBase + x] = c;
                }
            }
            Frame.SetPixels32(_pixels);
            Frame.Apply(updateMipmaps: false);
            FrameUpdated?.Invoke();
        }

        public void Dispose()
        {
            // Destroy is used in play mode, and DestroyImmediate is used outside play mode.
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(Frame);
            else UnityEngine.Object.DestroyImmediate(Frame);
        }
    }
}
