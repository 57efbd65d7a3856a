/*
 * Visits each city map in a fixed list, one per cycle, as a timer-driven state machine that an
 * outside caller advances through Tick. Step 0 loads the next map in sandbox mode, and step 1
 * polls until the battle is running, then logs the renderer survey. Steps 2 to 4 take a
 * screenshot, lift the camera and take a second screenshot, then return to step 0. All progress
 * lives in the three static fields, so one probe runs per session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GladiatorManager.Core;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;

namespace GladiatorManager.TabsBridge
{
    /// <summary>
    /// One-off reconnaissance: enters each city scene, waits until the battle is running,
    /// dumps the structure objects (name, renderer count, static-batch status, collider presence,
    /// bounds), and takes a screenshot from a raised vantage. The point is to know
    /// which objects are granular structure pieces (fences, gates, walls) and which are big
    /// combined meshes (landscape).
    /// </summary>
    internal static class CityProbe
    {
        /// <summary>
        /// Visit order. A name that ContentLookup cannot resolve is logged, and the next tick moves
        /// past it because _step stays 0.
        /// </summary>
        private static readonly string[] Maps =
        {
            "Medieval1", "Medieval2", "Legacy", "Farmer1", "Farmer2", "Renaissance1",
            "Viking1", "Viking2", "Ancient1", "Ancient2", "Ancient3", "Tribal3"
        };
        /// <summary>
        /// Stays at -1 until the first map is entered. Only then does step 0 wait for the main
        /// menu, and later maps load straight from the battle scene.
        /// </summary>
        private static int _index = -1;
        /// <summary>
        /// Stages 0 to 4 of the cycle. The value 9 matches no case, so after finishing, Tick only
        /// counts the timer down.
        /// </summary>
        private static int _step;
        private static float _timer;

        public static void Tick(float dt)
        {
            // Each stage sets _timer as its delay, so nothing runs until that delay has elapsed.
            _timer -= dt;
            if (_timer > 0f)
            {
                return;
            }
            switch (_step)
            {
                case 0:
                    if (_index < 0 && (MainMenuButtons.Instance == null || !MainMenuIntegration.ButtonPresent))
                    {
                        return;
                    }
                    _index++;
                    if (_index >= Maps.Length)
                    {
                        SelfTest.Finish("city probe completed");
                        _step = 9;
                        return;
                    }
                    var asset = ContentLookup.Map(Maps[_index]);
                    if (asset == null)
                    {
                        SelfTest.Write("map " + Maps[_index] + " not found");
                        return;
                    }
                    SelfTest.Write("== MAP " + Maps[_index] + " (" + asset.MapName + ")");
                    // Sandbox mode is selected before loading, so the loaded map is set up under
                    // that mode.
                    ServiceLocator.GetService<GameModeService>().SetGameMode<SandboxGameMode>();
                    TABSSceneManager.LoadMap(asset, true);
                    _step = 1;
                    _timer = 4f;
                    break;
                case 1:
                    // Wait until the game scene is up and the match is in its battle state.
                    BaseGameMode mode = ArenaController.CurrentMode();
                    // When there is no mode or state manager, Menu is assumed, which keeps the
                    // probe waiting.
                    GameState gs = mode != null && mode.GameStateManager != null ? mode.GameStateManager.GameState : GameState.Menu;
                    if (!TABSSceneManager.IsInGameScene() || gs != GameState.Battle)
                    {
                        // Polls once a second, with no limit on how long it waits.
                        _timer = 1f;
                        return;
                    }
                    Dump();
                    _step = 2;
                    _timer = 1.5f;
                    break;
                case 2:
                    SelfTest.ShotNow("city_" + Maps[_index] + "_start");
                    _step = 3;
                    _timer = 0.6f;
                    break;
                case 3:
                    Raise();
                    _step = 4;
                    _timer = 0.1f;
                    break;
                case 4:
                    SelfTest.ShotNow("city_" + Maps[_index] + "_above");
                    _step = 0;
                    _timer = 0.8f;
                    break;
            }
        }

        /// <summary>The clone base name of a game object: "(1)" suffixes and trailing "_12" removed.</summary>
        private static string Stem(string name)
        {
            // The two patterns are alternatives, so either form is stripped: "Fence (1) (2)"
            // becomes "Fence" and "Wall_12" becomes "Wall". In "Wall_3 (1)" only " (1)" is
            // stripped, leaving "Wall_3".
            return System.Text.RegularExpressions.Regex.Replace(name, @"(\s*\(\d+\))+$|_\d+$", "");
        }

        private static void Dump()
        {
            // Disabled or inactive renderers are excluded from every count below.
            List<MeshRenderer> all = UnityEngine.Object.FindObjectsOfType<MeshRenderer>()
                .Where(r => r.enabled && r.gameObject.activeInHierarchy).ToList();
            int batched = all.Count(r => r.isPartOfStaticBatch);
            MeshFilter f = all.Select(r => r.GetComponent<MeshFilter>())
                .FirstOrDefault(m => m != null && m.sharedMesh != null && m.sharedMesh.name.StartsWith("Combined Mesh"));
            // Reports "-" when no renderer uses a mesh whose name starts with "Combined Mesh".
            SelfTest.Write($"   mesh renderers {all.Count}, static-batched {batched}, combined mesh readable {(f != null ? f.sharedMesh.isReadable.ToString() : "-")}");

            // Size, parent, submesh index and material count come from a group's first member
            // only. The ranking weighs size by the square root of count, so a 10-unit piece seen 4
            // times scores 20 and ranks below a single 25-unit piece.
            var groups = all
                .Where(r => r.bounds.size.magnitude < 150f)
                .GroupBy(r => Stem(r.gameObject.name))
                .Select(g => new
                {
                    Name = g.Key,
                    Count = g.Count(),
                    Size = g.First().bounds.size,
                    Col = g.Count(r => r.GetComponent<Collider>() != null || r.GetComponentInParent<Collider>() != null),
                    Parent = g.First().transform.parent != null ? Stem(g.First().transform.parent.name) : "-",
                    Sub = g.First().subMeshStartIndex,
                    Mats = g.First().sharedMaterials.Length
                })
                .Where(g => g.Size.magnitude > 0.8f) // skip leaves, props, rubble
                .OrderByDescending(g => g.Size.magnitude * Mathf.Sqrt(g.Count))
                .Take(90);
            foreach (var g in groups.ToList())
            {
                // Fixed-width padding keeps the columns aligned across log lines.
                SelfTest.Write($"   obj {g.Name,-44} ×{g.Count,-4} size {g.Size.ToString("F1"),-18} col {g.Col,-4} sub {g.Sub}/{g.Mats} in {g.Parent}");
            }
        }

        /// <summary>Raises the main camera over the scene (handler scripts disabled first), looking at the point ahead of it.</summary>
        private static void Raise()
        {
            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }
            // Disable the camera's handler scripts so they stop moving it.
            foreach (MonoBehaviour comp in cam.GetComponentsInParent<MonoBehaviour>())
            {
                // Every MonoBehaviour on the camera and its parents is disabled, not only the
                // movement scripts, and none are re-enabled afterwards.
                comp.enabled = false;
            }
            Vector3 target = cam.transform.position + cam.transform.forward * 40f;
            RaycastHit hit;
            // Aims at the first hit within 500 units, otherwise at a point 40 units ahead.
            if (Physics.Raycast(cam.transform.position, cam.transform.forward, out hit, 500f))
            {
                target = hit.point;
            }
            // The camera ends up 45 units above the target and 35 back on both x and z, about 67
            // units away, looking down diagonally.
            cam.transform.position = target + new Vector3(-35f, 45f, -35f);
            cam.transform.LookAt(target);
            cam.fieldOfView = 60f;
        }
    }
}
