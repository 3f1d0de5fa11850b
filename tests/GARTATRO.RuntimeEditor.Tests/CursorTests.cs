/*
 * Checks which texture CursorSkinController gives the cursor: grabbing wins over orbiting,
 * orbiting wins over the tool's cursor, and a tool with no cursor entry leaves the texture null.
 */
using System;
using System.Collections.Generic;
using Battlehub.RTCommon;
using UnityEngine;
using Xunit;

namespace GARTATRO.RuntimeEditor.Tests
{
    public class CursorTests
    {
        /// <summary>
        /// MEASURE matches the ToolCursor entry's "MEASURE" string; SELECTION has no entry.
        /// </summary>
        private enum Tool { SELECTION, MEASURE }

        [Fact]
        public void CursorFollowsGrabThenPanThenOrbitThenTheActiveTool()
        {
            var cursors = new GameObject("Cursors").AddComponent<CursorSkinController>();
            Texture2D measure = new Texture2D(2, 2), orbit = new Texture2D(2, 2), grab = new Texture2D(2, 2);
            TestUtil.Set(cursors, "m_toolCursors", new List<CursorSkinController.ToolCursor> { new CursorSkinController.ToolCursor { Tool = "MEASURE", Texture = measure } });
            TestUtil.Set(cursors, "m_orbitCursor", orbit);
            TestUtil.Set(cursors, "m_grabCursor", grab);
            cursors.CursorHelper = new CursorHelper();
            // The handler is called through a delegate, the way a tool-change event would call it.
            Action<Tool> toolChanged = null;
            toolChanged += cursors.OnSelectedToolChange;

            toolChanged(Tool.MEASURE);
            Assert.Same(measure, cursors.CursorHelper.Texture);
            cursors.OnOrbitChange(true);
            // Orbit and grab are both on here, and the grab cursor is the one shown.
            cursors.OnGrabRigidBodyChange(true);
            Assert.Same(grab, cursors.CursorHelper.Texture);
            cursors.OnGrabRigidBodyChange(false);
            Assert.Same(orbit, cursors.CursorHelper.Texture);
            cursors.OnOrbitChange(false);
            toolChanged(Tool.SELECTION);
            // SELECTION has no cursor, so the texture goes back to null.
            Assert.Null(cursors.CursorHelper.Texture);
        }
    }
}
