/*
 * Carries the AuthWorkspace built from a workspace-created message to WorkspaceCreated handlers;
 * the value is fixed at construction.
 */
using System;
using NationalInstruments.Skyline.MessageBus.Auth;

namespace NationalInstruments.Skyline.WebSocketUtilities
{
    public class WorkspaceCreatedEventArgs : EventArgs
    {
        public WorkspaceCreatedEventArgs(AuthWorkspace workspace)
        {
            Workspace = workspace;
        }

        public AuthWorkspace Workspace { get; }
    }
}
