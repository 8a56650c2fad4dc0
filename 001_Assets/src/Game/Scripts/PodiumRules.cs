/*
 * Holds the podium's layout sizes, its two animation recipes and the ranking that chooses who
 * stands on it. The sizes and timings are public static fields that can be changed at run time and
 * restored by ResetTuning, and Shipped builds the stock settings of each recipe by name.
 */
using System.Collections.Generic;
using Solrivio.Sim;
using UnityEngine;

namespace Solrivio.Game
{
    public static class PodiumRules
    {
        public const int Places = 3;

        public static float FirstHeight = 120f;
        public static float SecondHeight = 90f;
        public static float ThirdHeight = 70f;
        public static float BlockWidth = 200f;
        public static float BlockGap = 16f;
        public static float NameSize = 22f;
        public static float NameHeight = 30f;
        public static float NameGap = 8f;
        public static float Stagger = 0.09f;

        /// <summary>
        /// There is a single shared instance of each recipe, so tuning edits it in place and
        /// ResetTuning copies the stock values back rather than replacing it.
        /// </summary>
        public static readonly UiRecipe Rise = Shipped("PodiumRise");
        public static readonly UiRecipe LabelIn = Shipped("PodiumLabelIn");

        public static UiRecipe Shipped(string name)
        {
            var recipe = new UiRecipe(name);
            // Any other name gets a recipe with UiRecipe's own defaults.
            if (name == "PodiumRise")
            {
                recipe.Seconds = 0.16f;
                recipe.Ease = UiEase.OutCubic;
            }
            else if (name == "PodiumLabelIn")
            {
                recipe.Seconds = 0.12f;
                recipe.Ease = UiEase.OutQuad;
                recipe.Fades = true;
            }
            return recipe;
        }

        public static void ResetTuning()
        {
            FirstHeight = 120f;
            SecondHeight = 90f;
            ThirdHeight = 70f;
            BlockWidth = 200f;
            BlockGap = 16f;
            NameSize = 22f;
            NameHeight = 30f;
            NameGap = 8f;
            Stagger = 0.09f;
            Rise.CopyFrom(Shipped(Rise.Name));
            LabelIn.CopyFrom(Shipped(LabelIn.Name));
        }

        /// <summary>
        /// Any place other than 1 or 2 gets the third-place height.
        /// </summary>
        public static float HeightOf(int place)
        {
            switch (place)
            {
                case 2: return SecondHeight;
                case 1: return FirstHeight;
                default: return ThirdHeight;
            }
        }

        public static float CentreXOf(int place)
        {
            float step = BlockWidth + BlockGap;
            switch (place)
            {
                case 2: return -step;
                case 1: return 0f;
                default: return step;
            }
        }

        /// <summary>
        /// Lower places start first. With 3 shown and Stagger 0.09, third starts at 0, second at
        /// 0.09 and first at 0.18, while with 2 shown, second starts at 0 and first at 0.09.
        /// Invalid input gives 0.
        /// </summary>
        public static float StartOf(int place, int count)
        {
            if (count <= 0 || place < 1 || place > count) return 0f;
            return (count - place) * Stagger;
        }

        public static int RiseOrder(int place, int count)
        {
            // Gives 0 for the lowest shown place and count - 1 for first place, with no range
            // check.
            return count - place;
        }

        public static float NotchValue(int order, int count)
        {
            // The value is keyed on how many places rise after this one: none gives 0.911, one
            // gives 0.6 and any other count gives 0.333.
            switch (count - 1 - order)
            {
                case 1: return 0.6f;
                case 0: return 0.911f;
                default: return 0.333f;
            }
        }

        public static Vector2 Size
        {
            // The width spans three blocks and two gaps (3·200 + 2·16 = 632 at stock values), and
            // the height is the tallest block plus the name area (120 + 8 + 30 = 158).
            get { return new Vector2(Places * BlockWidth + (Places - 1) * BlockGap, FirstHeight + NameGap + NameHeight); }
        }

        public static float BuiltAt(int count)
        {
            if (count <= 0) return 0f;
            // First place rises last, so this is when its labels finish. With 3 places and stock
            // values that is 0.18 + 0.16 + 0.12 = 0.46 seconds.
            return StartOf(1, count) + Rise.Seconds + LabelIn.Seconds;
        }

        /// <summary>
        /// Ranks the combatants with MatchRules.Scoreboard and keeps, in that order, the entries
        /// that are non-null and Present, up to Places or the array length. The array is cleared
        /// first so unused slots are null, and the method returns how many were kept.
        /// </summary>
        public static int TopThree(IReadOnlyList<CombatantState> all, CombatantState[] into)
        {
            if (into == null) return 0;
            for (int i = 0; i < into.Length; i++) into[i] = null;
            if (all == null || all.Count == 0) return 0;
            List<CombatantState> order = MatchRules.Scoreboard(all);
            int shown = 0;
            for (int i = 0; i < order.Count && shown < into.Length && shown < Places; i++)
            {
                if (order[i] != null && order[i].Present) into[shown++] = order[i];
            }
            return shown;
        }
    }
}
