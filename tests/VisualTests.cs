/*
 * Checks that the portrait and wall-writing anomalies change only after the player has looked at
 * them and then turned away, and that each portrait effect stage is repeatable. Each scene test
 * calls Land, places player 0 with Look, advances time with Run or Until, and then checks the
 * scene and the Log text.
 */
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Anomalias.Tests
{
    public class VisualTests
    {
        [Fact]
        public void PortraitSwapsToAWorseFaceOnlyAfterSeenAndLeft()
        {
            Texture2D face = Level.Face(1);
            var s = new Session(Session.Only("retrato"), before: () =>
                new GameObject("SharedPaintings").AddComponent<SharedPaintings.Manager>().canvases.Add(face));
            s.Land();
            GameObject pic = GameObject.Find("AnomaliaRetrato");
            Material canvas = GameObject.Find("Lienzo").GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Same(face, canvas.GetTexture("_BaseColorMap"));
            // The standing point is 4 units out along the picture's normal and 1.65 below its
            // centre, so Look from here aims back at the picture.
            Vector3 stand = pic.transform.position + Session.Normal(pic) * 4f - Vector3.up * 1.65f;
            s.Look(0, stand, pic.transform.position);
            s.Run(3f);
            // Three seconds of looking must leave the texture reference unchanged, because the
            // swap is only allowed after the gaze leaves.
            Assert.Same(face, canvas.GetTexture("_BaseColorMap"));
            s.Look(0, stand, stand + Session.Normal(pic));
            Assert.True(s.Until(() => canvas.GetTexture("_BaseColorMap") != face, 30f, net: true));
            Texture shown = canvas.GetTexture("_BaseColorMap");
            Assert.Equal(new[] { 360, 480 }, new[] { shown.width, shown.height });
            Assert.Contains("El retrato ha cambiado (nivel 1)", s.Log);
            Assert.Contains(AudioSource.Played, a => a.clip.name == "AnomaliaCruje");
            Assert.NotEqual(0f, GameObject.Find("Cuadro").transform.localRotation.z);
        }

        [Fact]
        public void PortraitStagesKeepTheSizeAndEachGoesFurther()
        {
            byte[] px = Level.Face(3, 200, 150).GetPixels32().SelectMany(c => new[] { c.r, c.g, c.b, c.a }).ToArray();
            Img src = PortraitFx.FromRGBA(px, 200, 150, 360, 480);
            byte[] prev = PortraitFx.ToRGBA(src);
            // 360 × 480 pixels × 4 RGBA bytes gives 691200, so the output takes the requested
            // 360×480 size, not the 200×150 source.
            Assert.Equal(691200, prev.Length);
            for (int stage = 1; stage <= 6; stage++)
            {
                byte[] now = PortraitFx.ToRGBA(PortraitFx.Apply(src, stage, 42));
                Assert.Equal(691200, now.Length);
                Assert.NotEqual(prev, now);
                // The same stage and seed 42 must give identical bytes, while each stage must
                // differ from the one before.
                Assert.Equal(now, PortraitFx.ToRGBA(PortraitFx.Apply(src, stage, 42)));
                prev = now;
            }
        }

        [Fact]
        public void WallWritingNamesATeammateAndChangesOnlyAfterSeenAndLeft()
        {
            var s = new Session(Session.Only("mensaje"));
            s.Land();
            GameObject wall = GameObject.Find("AnomaliaPintada");
            Assert.Matches("Pintada en .*: NO TE FÍES DE (Beto|Carla)", s.Log);
            Vector3 stand = wall.transform.position + Session.Normal(wall) * 4f - Vector3.up * 1.65f;
            // A level gaze toward the wall, below its centre, must not count as seeing it: five
            // seconds of it produce no "ahora dice".
            s.Look(0, stand, stand - Session.Normal(wall));
            s.Run(5f);
            Assert.DoesNotContain("ahora dice", s.Log);
            s.Look(0, stand, wall.transform.position);
            s.Run(1f);
            s.Look(0, stand, stand + Session.Normal(wall));
            s.Run(3f);
            // Both names are read after "DE ", from the first message and the latest change
            // message.
            string first = s.Log.Split('\n').First(l => l.Contains("Pintada en")).Split("DE ")[1].Trim();
            string now = s.Log.Split('\n').Last(l => l.Contains("ahora dice")).Split("DE ")[1].Trim();
            Assert.NotEqual(first, now);
        }
    }
}
