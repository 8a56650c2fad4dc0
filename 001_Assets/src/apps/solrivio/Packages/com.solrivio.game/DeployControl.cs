namespace Solrivio.Game
{
    /// <summary>One entry of the deploy card's controls row: a word and the keys that drive it.</summary>
    public struct DeployControl
    {
        public readonly string Word;
        public readonly BlockKeycapBinding[] Keys;

        public DeployControl(string word, BlockKeycapBinding[] keys)
        {
            Word = word;
            Keys = keys;
        }

        public override string ToString()
        {
            string line = "";
            if (Keys != null)
            {
                for (int i = 0; i < Keys.Length; i++) line = line + Keys[i].Label + " ";
            }
            return line + Word;
        }
    }
}
