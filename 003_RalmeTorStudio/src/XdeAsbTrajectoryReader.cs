/*
 * Runs a trajectory player as an assembly step. On the first fixed step after the step becomes
 * active during simulation, the primary client starts playback. Each later step stores the
 * player's index, and a drop in that index marks the end of the trajectory, which solves the step
 * and raises TrajectoryEnded. After Solve a looping player keeps running, while a non-looping one
 * is stopped. Reinitialise stops the player and puts the step back to inactive and incomplete.
 */
using cysario.unity.tools;
using RalmeTor.Assembly;
using RalmeTor.Core;
using RalmeTor.Robots;

namespace RalmeTor.Studio
{
    public class XdeAsbTrajectoryReader : XdeAsbStep
    {
        public delegate void TrajectoryEndedHandler(XdeRobotArticularTrajectoryPlayer xdeRobotArticularTrajectoryPlayer);
        public event TrajectoryEndedHandler TrajectoryEnded;

        public XdeRobotArticularTrajectoryPlayer trajectoryPlayer;
        /// <summary>
        /// Last player index seen; Activate, Solve and Reinitialise set it back to 0 so that a new
        /// run is counted from the start.
        /// </summary>
        private int previousIndex;

        /// <summary>
        /// Set once Play has been issued for the current activation; cleared when the simulation
        /// leaves SIMULATION, after a non-looping Solve, and by Reinitialise.
        /// </summary>
        bool isPlaying;

        protected override void OnSimulationStateChanged(SIMULATION_STATE state)
        {
            simulationState = state;
            if(state!= RalmeTor.Core.SIMULATION_STATE.SIMULATION)
            {
                isPlaying = false;
            }
        }

        protected override void FixedUpdate()
        {
            base.FixedUpdate();
            if (simulationState == SIMULATION_STATE.SIMULATION)
            {
                if (UpdateForbidden) return;
                if (isCompleted && !trajectoryPlayer.LoopEnabled) return;

                if (isActive)
                {

                    if (!isPlaying) //The trajectoryPlayer has been activated but not played
                    {
                        // Only the primary client calls Play, but every client sets isPlaying so
                        // that it goes on to track the index.
                        if (clientConfig != null && clientConfig.isPrimary) trajectoryPlayer.Play();
                        isPlaying = true;
                        return;
                    }

                    // During simulation wait end of trajectory (index can only increase)
                    if (previousIndex <= trajectoryPlayer.index)
                    {
                        previousIndex = trajectoryPlayer.index;
                        return;
                    }
                    // Reached only when the index fell below previousIndex, e.g. 99 stored and
                    // then 0 read, which is taken as the end of one pass.
                    Solve();
                    if (TrajectoryEnded != null) TrajectoryEnded(trajectoryPlayer);
                }
            }
        }

        public override void Activate(bool delayed = false)
        {
            base.Activate(delayed);
            previousIndex = 0;
        }

        public override void Solve()
        {
            base.Solve();
            previousIndex = 0;

            // When looping, the player keeps running and isPlaying stays true, so the next drop in
            // the index solves the step again.
            if (trajectoryPlayer.LoopEnabled) return;

            if (clientConfig != null && clientConfig.isPrimary)
                trajectoryPlayer.Stop();

            isPlaying = false;
        }

        public override void Reinitialise()
        {
            previousIndex = 0;

            // Looping or not, the player is stopped and the step put back, so it plays again once
            // reactivated.
            if (clientConfig != null && clientConfig.isPrimary)
                trajectoryPlayer.Stop();

            isPlaying = false;
            Uncomplete();
            Deactivate();
        }
    }
}
