// Stand-in for the input library (InControl: PlayerAction) and the game's action set
// (GungeonActions). The device layer is not rebuilt: the input layer (or a test) sets PlayerAction.IsPressed.
namespace InControl
{
    public class PlayerAction
    {
        public bool IsPressed { get; set; }
    }
}

public class GungeonActions
{
    public enum GungeonActionType { Shoot }

    public InControl.PlayerAction ShootAction = new InControl.PlayerAction();

    public InControl.PlayerAction GetActionFromType(GungeonActionType type)
    {
        switch (type)
        {
            case GungeonActionType.Shoot: return ShootAction;
            default: return null;
        }
    }
}
