// Stand-in for the game's beam (BasicBeamController): it charges, telegraphs, fires and dissipates, each phase
// timed by the game's delta time (BraveTime.DeltaTime, not its owner's time scale).
using UnityEngine;

public class BasicBeamController : MonoBehaviour
{
    public enum BeamState { Charging, Telegraphing, Firing, Dissipating, Ended }

    public float chargeDelay = 0.5f;
    public float telegraphTime = 0.5f;
    public float firingTime = 1.5f;
    public float dissipateTime = 0.5f;

    private float m_chargeTimer, m_telegraphTimer, m_firingTimer, m_dissipateTimer;

    public GameActor Owner { get; set; }
    public BeamState State { get; private set; }

    void Update() { FrameUpdate(); }

    public void FrameUpdate()
    {
        float dt = BraveTime.DeltaTime;
        switch (State)
        {
            case BeamState.Charging:
                m_chargeTimer += dt;
                if (m_chargeTimer >= chargeDelay) State = BeamState.Telegraphing;
                break;
            case BeamState.Telegraphing:
                m_telegraphTimer += dt;
                if (m_telegraphTimer >= telegraphTime) State = BeamState.Firing;
                break;
            case BeamState.Firing:
                m_firingTimer += dt;
                if (m_firingTimer >= firingTime) State = BeamState.Dissipating;
                break;
            case BeamState.Dissipating:
                m_dissipateTimer += dt;
                if (m_dissipateTimer >= dissipateTime)
                {
                    State = BeamState.Ended;
                    Destroy(gameObject);
                }
                break;
        }
    }
}
