/*
 * Names the refuel sound cues that AudioSpawner3D maps to clips.
 */
namespace StationRefuelling.Classes
{
    public enum ERefuelAudioType
    {
        None,
        PumpButton,
        OpenLid,
        CloseLid,
        RefuelBeginning,
        RefuelLoop,
        RefuelEnd
    }
}
