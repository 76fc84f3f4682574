namespace Utility.EnumsStorage
{
    /// <summary>
    /// Build indices of the scenes. 0 boot, 1 main menu, 2 world loading and 5 unloading are used as
    /// literals elsewhere; 6 is the cutscene scene the campaign map loads.
    /// </summary>
    public enum SceneList
    {
        Game = 3,
        MissionLevel = 4,
        CutScenes = 6,
        MissionLevel2 = 7
    }
}
