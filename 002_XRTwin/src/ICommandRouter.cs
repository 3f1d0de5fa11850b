/*
 * A command with a bool Validate check and an Execute action.
 */
using UnityEngine;

namespace XRTwin {
public interface ICommandRouter {
    void                                Execute();
    bool                                Validate();
}
}
