// Stand-in for the game host's native-call API (not the real one): every call is printed with
// its arguments; a call by hash answers the default or the answer the host was told for it.
using System;
using System.Globalization;

namespace RDR2.Native
{
    public unsafe struct Arg
    {
        private readonly object value;
        private readonly void* pointer;
        private readonly Type pointee;

        private Arg(object value, void* pointer = null, Type pointee = null)
        {
            this.value = value;
            this.pointer = pointer;
            this.pointee = pointee;
        }

        public static implicit operator Arg(int v) => new Arg(v);
        public static implicit operator Arg(uint v) => new Arg(v);
        public static implicit operator Arg(float v) => new Arg(v);
        public static implicit operator Arg(double v) => new Arg(v);
        public static implicit operator Arg(bool v) => new Arg(v);
        public static implicit operator Arg(string v) => new Arg(v);
        public static implicit operator Arg(int* v) => new Arg(null, v, typeof(int));
        public static implicit operator Arg(uint* v) => new Arg(null, v, typeof(uint));
        public static implicit operator Arg(float* v) => new Arg(null, v, typeof(float));

        /// <summary>Writes a told answer through a pointer argument, as a native fills its outputs.</summary>
        internal void WriteAnswer(double answer)
        {
            if (pointee == typeof(int))
                *(int*)pointer = (int)(long)answer;
            else if (pointee == typeof(uint))
                *(uint*)pointer = (uint)(long)answer;
            else if (pointee == typeof(float))
                *(float*)pointer = (float)answer;
        }

        public override string ToString()
        {
            if (pointee != null)
                return "&" + pointee.Name;
            if (value is string s)
                return "\"" + s + "\"";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public static class Function
    {
        public static void Call(ulong hash, params Arg[] args) => Answer(hash, args);

        public static T Call<T>(ulong hash, params Arg[] args)
        {
            // With a told answer, bool gives true for any nonzero value, and int or uint drop the
            // fraction through long, so 3.7 gives 3 and -1 as uint gives 4294967295. The game
            // returns the native's own result instead.
            double? answer = Answer(hash, args);
            if (answer == null)
                return default(T);
            if (typeof(T) == typeof(bool))
                return (T)(object)(answer.Value != 0);
            if (typeof(T) == typeof(int))
                return (T)(object)(int)(long)answer.Value;
            if (typeof(T) == typeof(uint))
                return (T)(object)(uint)(long)answer.Value;
            return (T)Convert.ChangeType(answer.Value, typeof(T), CultureInfo.InvariantCulture);
        }

        private static double? Answer(ulong hash, Arg[] args)
        {
            Host.Native(hash.ToString(CultureInfo.InvariantCulture), Array.ConvertAll(args, a => (object)a));
            if (!Host.Answers.TryGetValue(hash, out double answer))
                return null;
            // The same answer goes through every pointer argument, whatever the native is, so a
            // native with several outputs gets one value in each.
            foreach (Arg arg in args)
                arg.WriteAnswer(answer);
            return answer;
        }
    }

    public static class PLAYER
    {
        public static bool IS_PLAYER_BEING_ARRESTED(int player, bool atArresting)
        {
            Host.Native("IS_PLAYER_BEING_ARRESTED", player, atArresting);
            return Host.Arrested;
        }

        public static void SET_PLAYER_MODEL(int player, uint model, bool p2)
        {
            Host.Native("SET_PLAYER_MODEL", player, model, p2);
            Host.Player.Character.Model = (PedHash)model;
        }
    }

    public static class STREAMING
    {
        public static void REQUEST_MODEL(uint model, bool p1) => Host.Native("REQUEST_MODEL", model, p1);

        public static void SET_MODEL_AS_NO_LONGER_NEEDED(uint model) => Host.Native("SET_MODEL_AS_NO_LONGER_NEEDED", model);
    }

    public static unsafe class ENTITY
    {
        public static void SET_ENTITY_COLLISION(int entity, bool toggle, bool keepPhysics) =>
            Host.Native("SET_ENTITY_COLLISION", entity, toggle, keepPhysics);

        public static void SET_ENTITY_DYNAMIC(int entity, bool toggle) => Host.Native("SET_ENTITY_DYNAMIC", entity, toggle);

        public static void PLACE_ENTITY_ON_GROUND_PROPERLY(int entity, bool p1) =>
            Host.Native("PLACE_ENTITY_ON_GROUND_PROPERLY", entity, p1);

        public static void FREEZE_ENTITY_POSITION(int entity, bool toggle)
        {
            Host.Native("FREEZE_ENTITY_POSITION", entity, toggle);
            Entity found = Host.Find(entity);
            if (found != null)
                found.frozen = toggle;
        }

        public static void SET_PED_AS_NO_LONGER_NEEDED(int* ped) => Host.Native("SET_PED_AS_NO_LONGER_NEEDED", *ped);

        public static void SET_VEHICLE_AS_NO_LONGER_NEEDED(int* vehicle) => Host.Native("SET_VEHICLE_AS_NO_LONGER_NEEDED", *vehicle);
    }

    public static class PED
    {
        public static void SET_PED_TO_RAGDOLL(int ped, int timeMin, int timeMax, int type, bool p4, bool p5, string p6) =>
            Host.Native("SET_PED_TO_RAGDOLL", ped, timeMin, timeMax, type, p4, p5, p6);

        public static void _HORSE_AGITATE(int mount, bool kickOffRider) => Host.Native("_HORSE_AGITATE", mount, kickOffRider);

        public static void _EQUIP_META_PED_OUTFIT_PRESET(int ped, int preset, bool p2) =>
            Host.Native("_EQUIP_META_PED_OUTFIT_PRESET", ped, preset, p2);

        public static void _EQUIP_META_PED_OUTFIT(int ped, uint hash) => Host.Native("_EQUIP_META_PED_OUTFIT", ped, hash);

        public static void _UPDATE_PED_VARIATION(int ped, bool p1, bool p2, bool p3, bool p4, bool p5) =>
            Host.Native("_UPDATE_PED_VARIATION", ped, p1, p2, p3, p4, p5);

        public static void _SET_RANDOM_OUTFIT_VARIATION(int ped, bool p1) => Host.Native("_SET_RANDOM_OUTFIT_VARIATION", ped, p1);
    }

    public static class MISC
    {
        public static string VAR_STRING(int flags, string format, string text)
        {
            Host.Native("VAR_STRING", flags, format, text);
            // VAR_STRING returns text unchanged whatever flags and format say, where the game
            // builds a new string from them.
            return text;
        }
    }

    /// <summary>Text drawn with these counts as text-pool priming in the frame.</summary>
    public static class UIDEBUG
    {
        public static void _BG_SET_TEXT_SCALE(float x, float y) => Host.Native("_BG_SET_TEXT_SCALE", x, y);

        public static void _BG_SET_TEXT_COLOR(int r, int g, int b, int a) => Host.Native("_BG_SET_TEXT_COLOR", r, g, b, a);

        /// <summary>
        /// _BG_DISPLAY_TEXT draws and prints nothing here. It only counts the call, ignoring the
        /// text and position.
        /// </summary>
        public static void _BG_DISPLAY_TEXT(string text, float x, float y) => Host.TextPoolDraws++;
    }
}
