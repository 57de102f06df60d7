using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaterTest.Tests
{
    // Needs an X display and xdotool. MonoGame allows one Game at a time, and GL calls must come from the
    // thread that made it: every test runs on one thread against one Game1.
    public class GameTests
    {
        static readonly BlockingCollection<Action> work = new();
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        static Game1 game;

        static GameTests()
        {
            var queue = work; // the thread runs while this constructor does, so it reads no static field
            new Thread(() => { foreach (Action job in queue.GetConsumingEnumerable()) job(); }) { IsBackground = true }.Start();
            game = OnGameThread(() => { var created = new Game1 { IsFixedTimeStep = false }; created.RunOneFrame(); return created; });
            // Game.Run would show the window; RunOneFrame does not.
            string window = Xdotool($"search --pid {Environment.ProcessId}");
            Xdotool($"windowmap {window} sleep 0.5 windowfocus --sync {window}");
        }

        static T OnGameThread<T>(Func<T> job)
        {
            var result = new TaskCompletionSource<T>();
            work.Add(() => { try { result.SetResult(job()); } catch (Exception e) { result.SetException(e); } });
            return result.Task.GetAwaiter().GetResult();
        }

        // Each frame as Game.Run makes it: MonoGame's SDL event loop, then one update and draw.
        static void Frames(int count) => OnGameThread(() =>
        {
            object platform = typeof(Game).GetField("Platform", Hidden).GetValue(game);
            MethodInfo sdlRunLoop = platform.GetType().GetMethod("SdlRunLoop", Hidden);
            for (int i = 0; i < count; i++)
            {
                sdlRunLoop.Invoke(platform, null);
                game.RunOneFrame();
            }
            return 0;
        });

        static object Field(string name) => typeof(Game1).GetField(name, Hidden).GetValue(game);

        static void HoldKey(string key, int frames)
        {
            Xdotool($"keydown {key}");
            Frames(frames);
            Xdotool($"keyup {key}");
            Frames(1);
        }

        static Water Splashed(float tension = 0.025f)
        {
            Water water = OnGameThread(() => new Water(game.GraphicsDevice, null, null, null, null, default, default));
            water.Tension = tension;
            water.Splash(512, new Vector2(0, 10));
            return water;
        }

        static string Xdotool(string arguments) =>
            Process.Start(new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true }).StandardOutput.ReadToEnd().Trim();

        [Fact]
        public void StartDrawsTheSceneWithShaftsAndWater()
        {
            Color[] screen = new Color[1024 * 768], scene = new Color[1024 * 768];
            OnGameThread(() =>
            {
                game.RunOneFrame();
                game.GraphicsDevice.GetBackBufferData(screen);
                ((RenderTarget2D)Field("fullScene1")).GetData(scene);
                return 0;
            });
            int Brightness(Color[] image, int y) => image[y * 1024 + 512].R + image[y * 1024 + 512].G + image[y * 1024 + 512].B;

            // The far background is one flat colour: only the shafts brighten it, more near the light.
            Assert.True(Brightness(scene, 440) > Brightness(scene, 20) + 30);
            // Above the water the scene shows unchanged; in it the water covers the scene.
            Assert.Equal(scene[100 * 1024 + 512], screen[100 * 1024 + 512]);
            Assert.True(Math.Abs(Brightness(scene, 700) - Brightness(screen, 700)) > 60);
        }

        [Fact]
        public void SplashSendsAWaveBothWaysThatDiesAway()
        {
            Water water = Splashed();
            float rest = water.GetHeight(-1);
            water.Update();
            Assert.True(water.GetHeight(512) > rest + 5);
            for (int i = 0; i < 20; i++)
                water.Update();
            Assert.True(Math.Abs(water.GetHeight(448) - rest) > 0.5f && Math.Abs(water.GetHeight(576) - rest) > 0.5f);
            for (int i = 0; i < 1000; i++)
                water.Update();
            for (int x = 0; x <= 1024; x += 32)
                Assert.Equal(rest, water.GetHeight(x), 0.1f);
        }

        [Fact]
        public void TuningKeysChangeTheWaves()
        {
            var water = (Water)Field("water");
            float tension = water.Tension;
            HoldKey("W", 10);
            Assert.Equal(tension * MathF.Pow(64f / 63f, 10), water.Tension, 0.0001f);

            // A higher Tension brings the surface back to rest sooner.
            int UpdatesToRest(Water w) { int n = 0; do { w.Update(); n++; } while (w.GetHeight(512) > w.GetHeight(-1)); return n; }
            Assert.True(UpdatesToRest(Splashed(tension: 0.1f)) < UpdatesToRest(Splashed(tension: 0.025f)));
        }

        [Fact]
        public void ScrollingMovesTheCausticsWithTheBackgrounds()
        {
            EffectParameter scroll = ((Effect)Field("water_effect")).Parameters["h_scroll"];
            float before = scroll.GetValueSingle();
            HoldKey("Right", 8);
            Assert.Equal(before - 8f / 1024f, scroll.GetValueSingle(), 0.0001f);
        }

        [Fact]
        public void ClickDropsARockThatSplashesOnceSinksAndIsRemoved()
        {
            Rectangle window = OnGameThread(() => game.Window.ClientBounds);
            var water = (Water)Field("water");
            // SDL sees the pointer move only at a button event: the second click is from a still mouse.
            Xdotool($"mousemove {window.X + 300} {window.Y + 100}");
            var rocks = new Rock[2];
            for (int click = 0; click < 2; click++)
            {
                Xdotool("mousedown 1");
                Frames(1);
                Xdotool("mouseup 1");
                rocks[click] = (Rock)Field("rock");
                Frames(1);
            }
            Rock rock = rocks[1];
            Assert.NotSame(rocks[0], rock);
            Assert.Equal(new Vector2(300, 100.9f), rock.Position); // two updates of gravity
            float fallSpeed = 0;
            for (int frame = 0; frame < 300 && rock.was_not_wet; frame++, Frames(1))
                Assert.True(rock.Velocity.Y > fallSpeed && (fallSpeed = rock.Velocity.Y) > 0); // faster each update
            Frames(1);
            Assert.True(water.GetHeight(300) > water.GetHeight(-1) + 5);
            for (int frame = 0; frame < 600 && Field("rock") != null; frame++)
                Frames(1);
            Assert.Null(Field("rock"));
            Assert.True(rock.Velocity.Y < fallSpeed / 2); // the water drags on it
        }

        [Fact]
        public void EscapeEndsTheProgram()
        {
            var program = Process.Start("dotnet", typeof(Game1).Assembly.Location);
            string window = "";
            for (int i = 0; i < 100 && window == ""; i++)
            {
                Thread.Sleep(200);
                window = Xdotool($"search --onlyvisible --pid {program.Id}");
            }
            Xdotool($"windowfocus --sync {window} keydown Escape sleep 0.3 keyup Escape");
            Assert.True(program.WaitForExit(20000));
            Assert.Equal(0, program.ExitCode);
        }
    }
}
