/*
 * Runs one scripted battle from the command line. It lays out the game folder and starts the host,
 * then waits for the 怨念V2 blueprint and spawns it as Red at the origin with a ring of Legacy units
 * as Blue. It then runs one second, enters the battle state, runs the given number of seconds and
 * prints the summary. It exits with 1 when the blueprint never registers.
 */
using System;
using Landfall.TABS;
using UnityEngine;

namespace BrivaTix.Example
{
    public static class Program
    {
        // 用法：Example [游戏目录=./game] [敌人数=5] [战斗秒数=20]
        public static int Main(string[] args)
        {
            string game = Host.Layout(args.Length > 0 ? args[0] : "game");
            // int.Parse and float.Parse throw on malformed arguments, so a bad count or duration
            // ends the program before anything starts.
            int enemies = args.Length > 1 ? int.Parse(args[1]) : 5;
            float seconds = args.Length > 2 ? float.Parse(args[2]) : 20f;

            Host.Start(game);
            UnitBlueprint ours = Host.WaitForRegistration();
            if (ours == null)
            {
                Console.WriteLine("怨念V2 没有注册，退出");
                return 1;
            }
            Host.Spawn(ours, Vector3.zero, Team.Red);
            for (int i = 0; i < enemies; i++)
            {
                // Enemies are spread evenly on a 45 m circle around Red. With 5 enemies the angles
                // are 0°, 72°, 144° and so on. With 0 enemies the loop never runs, so the division
                // is never reached.
                float a = i * Mathf.PI * 2f / enemies;
                Host.Spawn(Host.EnemyBlueprint(), new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 45f, Team.Blue);
            }
            // One second of frames runs after spawning, before EnterBattleState is called.
            Host.Frames(1f);
            Host.States.EnterBattleState();
            Host.Frames(seconds);
            Console.WriteLine(Host.Summary());
            return 0;
        }
    }
}
