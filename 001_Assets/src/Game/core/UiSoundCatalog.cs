/*
 * Declares UiLadderStep, a plain value holding a sound id, a dB level, a ladder reference and a dB
 * tolerance.
 */
namespace Solrivio.Game
{
    public struct UiLadderStep
    {
        public SoundId Id; public float Db; public UiLadderReference Reference; public float ToleranceDb;
        public UiLadderStep(SoundId id,float db,UiLadderReference reference,float toleranceDb){Id=id;Db=db;Reference=reference;ToleranceDb=toleranceDb;}
    }
}
