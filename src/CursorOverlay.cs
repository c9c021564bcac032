/*
 * Paints the cursor in an OnGUI pass so it appears above other IMGUI drawing. Draw finds the image
 * shown by the first local user's cursor indicator, converts its on-screen rectangle into GUI
 * coordinates and paints its sprite. When no such image exists or its rectangle is too small, a
 * generated arrow is drawn at the mouse position instead. The found image and the arrow texture
 * are cached in static fields between calls.
 */
using System.Reflection;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CommandItemQueue
{
    // Draws the game cursor image (or a fallback arrow) during OnGUI so it is shown on top.
    internal static class CursorOverlay
    {
        private static readonly FieldInfo IndicatorField =
            typeof(MPEventSystem).GetField(
                "cursorIndicatorController", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// Reused buffer for GetWorldCorners.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        private static Image cachedImage;
        private static float nextSearchTime;
        private static Texture2D fallbackArrow;

        public static void Draw()
        {
            // Only repaint events draw; layout and input events pass through untouched.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            var savedMatrix = GUI.matrix;
            var savedColor = GUI.color;
            // An identity matrix keeps any GUI scaling from moving the screen-space rectangle; the
            // finally block restores both the matrix and the color even if drawing throws.
            GUI.matrix = Matrix4x4.identity;
            try
            {
                var image = FindCursorImage();
                if (image && image.sprite)
                {
                    DrawImage(image);
                    return;
                }

                DrawFallback();
            }
            finally
            {
                GUI.matrix = savedMatrix;
                GUI.color = savedColor;
            }
        }

        private static Image FindCursorImage()
        {
            // The cached image is reused while it stays active with a sprite; otherwise it is
            // dropped and a new search runs at most every 0.25 s of unscaled time.
            if (cachedImage && cachedImage.isActiveAndEnabled && cachedImage.sprite)
            {
                return cachedImage;
            }

            cachedImage = null;
            if (Time.unscaledTime < nextSearchTime)
            {
                return null;
            }

            nextSearchTime = Time.unscaledTime + 0.25f;

            var eventSystem = LocalUserManager.GetFirstLocalUser()?.eventSystem;
            if (!eventSystem || IndicatorField == null)
            {
                return null;
            }

            // The indicator is read from an event-system field through reflection, and its first
            // active child Image with a sprite is taken.
            var indicator = IndicatorField.GetValue(eventSystem) as Component;
            if (!indicator)
            {
                return null;
            }

            foreach (var image in indicator.GetComponentsInChildren<Image>(false))
            {
                if (image.isActiveAndEnabled && image.sprite)
                {
                    cachedImage = image;
                    return image;
                }
            }

            return null;
        }

        private static void DrawImage(Image image)
        {
            image.rectTransform.GetWorldCorners(corners);

            var canvas = image.canvas;
            var camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;

            // Corners 0 and 2 are bottom-left and top-right; GUI y runs down from the top, so on a
            // 1080-pixel screen a top edge at screen y 1000 becomes GUI y 80.
            var bottomLeft = RectTransformUtility.WorldToScreenPoint(camera, corners[0]);
            var topRight = RectTransformUtility.WorldToScreenPoint(camera, corners[2]);
            var rect = new Rect(
                bottomLeft.x,
                Screen.height - topRight.y,
                topRight.x - bottomLeft.x,
                topRight.y - bottomLeft.y);

            // A collapsed rectangle would draw nothing, so the arrow is used instead.
            if (rect.width < 1f || rect.height < 1f)
            {
                DrawFallback();
                return;
            }

            var sprite = image.sprite;
            var texture = sprite.texture;
            // UVs default to the whole texture; when the sprite sits in a larger texture, its
            // textureRect is divided by the texture size, so a 64x64 rect at (128, 0) in a 512x512
            // texture gives (0.25, 0, 0.125, 0.125).
            var texCoords = new Rect(0f, 0f, 1f, 1f);
            try
            {
                var textureRect = sprite.textureRect;
                texCoords = new Rect(
                    textureRect.x / texture.width,
                    textureRect.y / texture.height,
                    textureRect.width / texture.width,
                    textureRect.height / texture.height);
            }
            catch
            {
            }

            GUI.color = image.color;
            GUI.DrawTextureWithTexCoords(rect, texture, texCoords, true);
        }

        private static void DrawFallback()
        {
            if (!fallbackArrow)
            {
                fallbackArrow = CreateArrow();
            }

            var position = Event.current.mousePosition;
            // Scales with screen height: 32 px at 1080, and 720 gives 21.33, rounded to 21.
            var size = Mathf.Round(32f * Screen.height / 1080f);
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(position.x, position.y, size, size), fallbackArrow);
        }

        private static Texture2D CreateArrow()
        {
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            var clear = new Color(0f, 0f, 0f, 0f);

            for (var y = 0; y < 32; y++)
            {
                for (var x = 0; x < 32; x++)
                {
                    // Texture row 31 is the top row of the image, so this counts rows down from
                    // the top and the arrow tip sits in the top-left corner.
                    var fromBottom = 31 - y;
                    // Rows 0 to 18 are a triangle whose width grows by 0.62 px per row; rows 19 to
                    // 25 keep only columns 0 to 10 as the stem.
                    var inside = x <= fromBottom * 0.62f && fromBottom < 26
                                 && (fromBottom <= 18 || x <= 10);
                    // Outline pixels are the left column, the diagonal edge, the last row and the
                    // stem's right edge; everything else inside is white.
                    var border = inside && (x == 0 || x >= fromBottom * 0.62f - 1.5f || fromBottom >= 25
                                            || (fromBottom > 17 && x > 9));
                    texture.SetPixel(x, y, inside ? (border ? Color.black : Color.white) : clear);
                }
            }

            texture.Apply();
            return texture;
        }
    }
}
