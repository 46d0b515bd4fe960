/*
 * Builds a 256-pixel white texture whose alpha traces a rounded rectangle and wraps it in a
 * nine-sliced sprite. The sprite is applied to the caller's image, tinted black at 95% opacity.
 * The instance owns the texture and sprite until Dispose destroys them, and a failure during
 * construction destroys whatever was made and rethrows.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimLogExporter
{
  /// <summary>
  /// One rounded, sliced background texture for the window panel.
  /// </summary>
  internal sealed class SoftPanel : IDisposable
  {
    /// <summary>
    /// Border is both the sprite's slice width and the fade geometry used by Coverage.
    /// </summary>
    internal const int Size = 256, Border = 96;
    internal const float Opacity = 0.95f;
    private Texture2D texture;
    private Sprite sprite;

    /// <summary>
    /// Applies the rounded background to the caller's image.
    /// </summary>
    /// <param name="image">Root window image created by the caller.</param>
    internal SoftPanel(Image image)
    {
      try
      {
        var pixels = new Color32[Size * Size];
        for (int y = 0; y < Size; y++)
          for (int x = 0; x < Size; x++)
            pixels[y * Size + x] = new Color32(255, 255, 255,
              (byte)Math.Round(255 * Coverage(x + 0.5, y + 0.5)));
        texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        {
          name = "ValheimLogExporterPanel",
          filterMode = FilterMode.Bilinear,
          wrapMode = TextureWrapMode.Clamp
        };
        texture.SetPixels32(pixels);
        // makeNoLongerReadable releases the CPU copy of the pixels, and no mipmaps are built.
        texture.Apply(false, true);
        sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size),
          new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect,
          new Vector4(Border, Border, Border, Border));
        // Sliced mode stretches only the middle, so the rounded 96-pixel borders keep their shape
        // at any panel size; the white texture takes its colour from image.color.
        image.sprite = sprite; image.type = Image.Type.Sliced;
        image.color = new Color(0, 0, 0, Opacity);
        image.raycastTarget = false;
      }
      catch
      {
        Dispose();
        throw;
      }
    }

    /// <summary>
    /// Returns continuous rounded-rect coverage for one half-pixel position.
    /// </summary>
    /// <param name="x">X position in texture pixels.</param>
    /// <param name="y">Y position in texture pixels.</param>
    /// <returns>Alpha coverage from zero to one.</returns>
    internal static double Coverage(double x, double y)
    {
      // Signed distance to a rectangle inset by Border/2 with corner radius Border/2. It is
      // negative inside and zero on the edge, which lies 96 pixels from the centre.
      double halfDx = Math.Abs(x - Size / 2.0) - Border / 2.0,
        halfDy = Math.Abs(y - Size / 2.0) - Border / 2.0;
      double cornerX = Math.Max(halfDx, 0), cornerY = Math.Max(halfDy, 0),
        distance = Math.Sqrt(cornerX * cornerX + cornerY * cornerY) +
          Math.Min(Math.Max(halfDx, halfDy), 0) - Border / 2.0;
      // Alpha fades across 48 pixels centred on the edge and is eased by smoothstep. Example: on
      // the centre row, alpha is 1 up to 72 pixels from the centre, 0.5 at 96, and 0 from 120.
      double t = Math.Max(0, Math.Min(1, (Border / 4.0 - distance) / (Border / 2.0)));
      return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Destroys the UI texture and sprite.
    /// </summary>
    public void Dispose()
    {
      // Unity's object test skips objects already destroyed, and the fields are cleared so a
      // second Dispose does nothing.
      if (sprite) UnityEngine.Object.Destroy(sprite);
      if (texture) UnityEngine.Object.Destroy(texture);
      sprite = null; texture = null;
    }
  }
}
