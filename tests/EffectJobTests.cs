using System.Linq;
using Xunit;
using static Tests.Session;

namespace Tests
{
    /// <summary>Jobs 6 to 18: each group of effects from the app's request to its result in the game.</summary>
    public class EffectJobTests
    {
        [Fact]
        public void Money_ChangesByTheAmountAndRetriesWhatCannotBePaid()
        {
            using (var s = new Session())
            {
                s.Expect(Success, "givexmoney V 5");
                s.Expect(Success, "takemoney");
                s.Expect(Retry, "takexmoney V 1000");
                // Neither Retry here is expected to change the money, so the final amount must
                // reflect only the two successful requests.
                s.Expect(Retry, "givexmoney V 0");
                Assert.Contains("money 40500", s.State());
            }
        }

        [Fact]
        public void Health_ChangesAndWaitsWhileOneHitKillRuns()
        {
            using (var s = new Session())
            {
                // At full health a heal has nothing to do and retries; after damageplayer the
                // health reads 180/200.
                s.Expect(Retry, "healplayer");
                s.Expect(Success, "damageplayer");
                Assert.Contains("health 180/200", s.State());
                s.Expect(Success, "healplayer");
                s.Expect(Success, "ohko V 0 10000");
                // While ohko runs a full heal retries; once ohko is stopped, killplayer succeeds
                // and the health reads 0/200.
                s.Expect(Retry, "fullhealplayer");
                s.Run("stop ohko");
                s.Expect(Success, "killplayer");
                Assert.Contains("health 0/200", s.State());
            }
        }

        [Fact]
        public void StaminaAndDeadEye_CallTheirNativesAndRetryAtTheCoresEnds()
        {
            using (var s = new Session())
            {
                int from = s.Host.OutputCount;
                s.Expect(Success, "fillstamina");
                s.WaitHost("native 7446280667056284191(1000, 100)", from);
                s.Expect(Retry, "emptystaminacore");
                // Fixing this native's result at 100 makes the dead-eye core count as full, so
                // filling it retries and emptying it succeeds.
                s.Do("answer 3923509113399057329 100");
                s.Expect(Retry, "filldeadeyecore");
                s.Expect(Success, "emptydeadeyecore");
                s.WaitHost("native 14277975706614265568(1000, 2, 0)", from);
                s.Expect(Success, "infdead V 0 10000");
                // While infinite dead eye runs, filldeadeye is expected to retry.
                s.Expect(Retry, "filldeadeye");
            }
        }

        [Fact]
        public void Move_LaunchesRagdollsAndTeleportsTheVehicleWithThePlayer()
        {
            using (var s = new Session())
            {
                int from = s.Host.OutputCount;
                s.Expect(Success, "launchplayer");
                // The launch must push ped 1000, the player, with an upward force of 35.
                s.WaitHost("force (0, 0, 35) on ped 1000", from);
                s.Expect(Success, "ragdoll");
                s.WaitHost("native SET_PED_TO_RAGDOLL(1000, 5000, 5000", from);
                // The vehicle command seats the player in the nearest wagon, 1004. The teleport
                // must then put the wagon and the player at the same point.
                s.Do("vehicle");
                s.Expect(Success, "tele_blackwater");
                string state = s.State();
                Assert.Contains("vehicle 1004 model 3015988546 at (-799.86, -1299.97, 43.53)", state);
                Assert.Contains("player: ped 1000 model 225514697 at (-799.86, -1299.97, 43.53)", state);
            }
        }

        [Fact]
        public void LawAndHonour_CallTheNativesAndSetTheHonourGlobals()
        {
            using (var s = new Session())
            {
                int from = s.Host.OutputCount;
                s.Expect(Success, "wantedup");
                s.WaitHost("native 1025658450211682629(0, 5000)", from);
                // The answer fixes this native's result at 8000 before wanteddown runs, and
                // wanteddown must then call its native with 3000.
                s.Do("answer 6066641905145948182 8000");
                s.Expect(Success, "wanteddown");
                s.WaitHost("native 665016653387336985(0, 3000)", from);
                s.Expect(Success, "honorbad");
                s.WaitHost("global 1347633 = -240", from);
            }
        }

        [Fact]
        public void Appearance_SwapsTheModelForItsTimeAndRestoresTheWeapons()
        {
            using (var s = new Session())
            {
                int from = s.Host.OutputCount;
                s.Expect(Success, "randhat");
                s.WaitHost("native _UPDATE_PED_VARIATION(1000", from);

                int app = s.App.ReceivedCount;
                var started = s.Run("model_stranger V 0 1000");
                Assert.Equal(Success, (int)started["status"]);
                Assert.Equal(1000, (int)started["timeRemaining"]);
                // During the swap the model set must not be 225514697, the player's model in the
                // state line; when the effect finishes it is set back to 225514697.
                Assert.DoesNotContain("225514697", s.WaitHost("SET_PLAYER_MODEL(0, ", from));
                s.WaitResponse((int)started["id"], app, Finished);
                s.WaitHost("SET_PLAYER_MODEL(0, 225514697, True)", from);
                // The timed effect must send exactly one Success for its id, however many later
                // replies it gets.
                Assert.Single(s.Messages(app), m => (int)m["id"] == (int)started["id"] && (int)m["status"] == Success);

                // With this native answering 1 the animal model is used, and the log must show the
                // revolver being saved and the weapons restored.
                s.Do("answer 17478814761893111218 1");
                var animal = s.Run("model_animal V 0 1000");
                s.WaitResponse((int)animal["id"], app, Finished);
                s.WaitLog("Done Restoring Weapons");
                Assert.Contains("Saving Weapon: 7BBD1FF6 Revolver", s.Log);
            }
        }

        [Fact]
        public void ExplosionsAndSky_BlowUpNearThePlayerAndSetTheWeatherOnce()
        {
            using (var s = new Session())
            {
                int from = s.Host.OutputCount;
                s.Expect(Success, "explodeplayer");
                // The explosion lands at the player's position, the same point the test effect
                // prints later.
                s.WaitHost("explosion type 0 at (-300, 800, 119) radius 5", from);
                s.Expect(Success, "lightning");
                s.WaitHost("native 7463648996313618812(", from);
                s.Expect(Success, "sunny");
                s.WaitHost("native 6419686771189701466(1632247697", from);
                // Once the weather native reports that same hash, a second sunny retries, so the
                // weather is set only once.
                s.Do("answer 776441792054629618 1632247697");
                s.Expect(Retry, "sunny");
            }
        }

        [Fact]
        public void People_SpawnFightDieAndRevive()
        {
            using (var s = new Session())
            {
                int from = s.Host.OutputCount;
                s.Expect(Success, "spawnnpc Alice");
                // The spawned ped gets id 1006, the first id after the starting world.
                s.WaitHost("created ped 1006", from);
                s.Expect(Success, "fightnpc");
                s.WaitHost("task combat 1000", from);
                s.Expect(Success, "killnpcs");
                // Four peds take 500 damage: the three townsfolk and the one just spawned. After
                // that no NPC is left to kill, so killnpc retries.
                Assert.Equal(4, s.Host.OutputFrom(from).Count(l => l.StartsWith("damage 500")));
                s.Expect(Retry, "killnpc");
                s.Expect(Success, "revivenpcs");
                s.WaitHost("native 10199190270953494990(", from);
            }
        }

        [Fact]
        public void Weapons_AreGivenTakenAndFilledToTheAmmoTypesCap()
        {
            using (var s = new Session())
            {
                s.Expect(Success, "givepistol");
                // A second pistol retries because it is already owned. Ammo then reads 70 with a
                // clip of 6, and after fillammo a further giveammo retries at the cap.
                s.Expect(Retry, "givepistol");
                s.Expect(Success, "giveammo");
                Assert.Contains("weapon: Revolver ammo 70 clip 6 (current)", s.State());
                s.Expect(Success, "fillammo");
                s.Expect(Retry, "giveammo");
                int from = s.Host.OutputCount;
                s.Expect(Success, "takeammo");
                s.WaitHost("native 13173007138390550393(1000, 4, 20, 2691916518)", from);
                s.Expect(Success, "takeweapon");
                // The second takeweapon retries; the pistol keeps 36 rounds and the revolver is
                // gone.
                s.Expect(Retry, "takeweapon");
                string state = s.State();
                Assert.Contains("weapon: Pistol ammo 36", state);
                Assert.DoesNotContain("Revolver", state);
            }
        }

        [Fact]
        public void Vehicles_AreSpawnedBlownUpRepairedLaunchedAndLeft()
        {
            using (var s = new Session())
            {
                int from = s.Host.OutputCount;
                s.Expect(Success, "spawncar");
                s.WaitHost("created vehicle 1006", from);
                s.Expect(Success, "killcar");
                Assert.Contains("destroyed", s.State());
                s.Expect(Success, "repaircars");
                // The repair must reach wagon 1005, the starting wagon left unharmed by killcar.
                s.WaitHost("repaired vehicle 1005", from);
                s.Expect(Success, "launchcar");
                s.WaitHost("force (0, 0, 20) on vehicle", from);
                s.Do("vehicle");
                s.Expect(Success, "bailcar");
                s.WaitHost("task leave vehicle", from);
                // Once the player has bailed out, an effect on the player's car has no car to act
                // on and retries.
                s.Expect(Retry, "killpcar");
            }
        }

        [Fact]
        public void Horses_ActOnTheMountAndOnOtherHorsesOnly()
        {
            using (var s = new Session())
            {
                int from = s.Host.OutputCount;
                // On foot the player has no horse, so bailhorse retries until the mount command
                // seats the player on ped 1001.
                s.Expect(Retry, "bailhorse");
                s.Do("mount");
                s.Expect(Success, "agitate");
                s.WaitHost("native _HORSE_AGITATE(1001, False)", from);
                s.Expect(Success, "bailhorse");
                s.WaitHost("task dismount", from);
                s.Expect(Success, "spawnhorse");
                s.WaitHost("created ped 1006", from);
                s.Expect(Retry, "killhorse");
                s.Do("answer 8586703582429571330 1");
                s.Do("answer 5114412290720694185 1001");
                // With these two natives answered, killhorses must damage the spawned horse 1006
                // but never the mount 1001.
                s.Expect(Success, "killhorses");
                Assert.DoesNotContain(s.Host.OutputFrom(from), l => l.StartsWith("damage 500 to ped 1001"));
                Assert.Contains(s.Host.OutputFrom(from), l => l.StartsWith("damage 500 to ped 1006"));
            }
        }

        [Fact]
        public void Timed_RunEachTickPauseResumeAndFinishOrStop()
        {
            using (var s = new Session())
            {
                int app = s.App.ReceivedCount;
                var ohko = s.Run("ohko V 0 2000");
                int id = (int)ohko["id"];
                Assert.Equal(2000, (int)ohko["timeRemaining"]);
                // One-hit KO drops the health to 1/200. Pausing sends Paused, unpausing sends
                // Resumed, and finishing sends Finished and restores 200/200.
                Assert.Contains("health 1/200", s.State());
                s.Do("set paused on");
                s.WaitResponse(id, app, Paused);
                s.Do("set paused off");
                s.WaitResponse(id, app, Resumed);
                s.WaitResponse(id, app, Finished);
                Assert.Contains("health 200/200", s.State());

                var invin = s.Run("invin V 0 60000");
                Assert.Contains("invincible True", s.State());
                Assert.Equal("Stopped 1 timed effect(s)", (string)s.Run("stop invin")["message"]);
                s.WaitResponse((int)invin["id"], app, Finished);
                Assert.Contains("invincible False", s.State());
                // No reply in the whole test may carry a negative status.
                Assert.DoesNotContain(s.Messages(app), m => (int?)m["status"] < 0);
            }
        }

        [Fact]
        public void TestAndVoice_ShowThePositionAndSpeak()
        {
            using (var s = new Session())
            {
                int from = s.Host.OutputCount;
                s.Expect(Success, "test");
                s.WaitHost("subtitle: X: -300 Y: 800 Z: 119", from);
                s.Expect(Success, "voice");
                // The voice native is called with the player ped and a reference argument, printed
                // as &Int32.
                s.WaitHost("native 10233584479118828642(1000, &Int32)", from);
            }
        }

        [Fact]
        public void SpawnLimits_EvictTheOldestPedPast48AndVehiclePast5InAMission()
        {
            using (var s = new Session())
            {
                // Six crowds push the spawned peds past the limit, so the next spawn must delete
                // 1006, the oldest one spawned.
                for (int i = 0; i < 6; i++)
                    s.Expect(Success, "spawncrowd");
                int from = s.Host.OutputCount;
                s.Expect(Success, "spawnnpc");
                s.WaitHost("deleted ped 1006", from);

                s.Do("set mission on");
                for (int i = 0; i < 5; i++)
                    s.Expect(Success, "spawncar");
                // In a mission five spawned cars delete nothing; only the sixth must evict a
                // vehicle.
                Assert.DoesNotContain(s.Host.OutputFrom(from), l => l.StartsWith("deleted vehicle"));
                s.Expect(Success, "spawncar");
                s.WaitHost("deleted vehicle", from);
            }
        }
    }
}
