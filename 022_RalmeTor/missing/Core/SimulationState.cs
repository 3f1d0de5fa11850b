namespace RalmeTor.Core
{
    /// <summary>
    /// State of the engine scene, raised by XdeScene.SimulationStateChangedEvent. The callers name
    /// the same states with several spellings; those are aliases of one value.
    /// </summary>
    public enum SIMULATION_STATE
    {
        /// <summary>No usable engine scene: before the scene starts, or after a start that failed.</summary>
        UNINITIALIZED,
        /// <summary>Stopped: the scene can be edited and the simulation started.</summary>
        INACTIVE,
        /// <summary>Client components created and configured; physics not stepping yet.</summary>
        INITIALIZED,
        /// <summary>Physics steps each frame; modes cannot be switched.</summary>
        ACTIVE,

        STOPPED = INACTIVE,
        STOP = INACTIVE,
        STATE_STOP = INACTIVE,
        SIMULATION_INACTIVE = INACTIVE,
        XSM_SCENE_STOPPED = INACTIVE,
        // Stopping resets the scene to its initial state.
        SIMULATION_RESET = INACTIVE,
        SIMULATION_STATE_INITIALSIED = INITIALIZED,
        RUNNING = ACTIVE,
        RUNNING_NO_VALIDATION = ACTIVE,
        SIMULATION = ACTIVE,
        STARTED = ACTIVE,
        STATE_START = ACTIVE,
        PLAY = ACTIVE,
        Play = ACTIVE,
        LOCKED = ACTIVE,
        // Physics is resumed each time the simulation starts.
        UNPAUSING = ACTIVE,
    }
}
