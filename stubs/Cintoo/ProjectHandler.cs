// Stand-in for the Cintoo SDK's client session (Cintoo.Network.ClientSession) and project handler
// (Cintoo.Viewer.ProjectHandler, ProjectCallbacks). The Cintoo cloud can't be reached from here, so the
// session never signs in, and every request (list projects, open a project, fetch tag lists or tags)
// ends in ProjectCallbacks.onError with the SDK's error kind and a description. Like the SDK, the answer
// comes later, not inside the call: it is delivered on the next frame of the frame loop.
using System;
using System.Collections.Generic;
using Cintoo.Network;
using Cintoo.Viewer.Project;
using UnityEngine;

namespace Cintoo.Network
{
    public class ClientSession
    {
        public ClientSession(string url)
        {
            Url = url;
        }

        public string Url { get; }
        public bool IsReleased { get; private set; }

        /// <summary>Frees the SDK's native session; the session can't be used afterwards.</summary>
        public void ReleasePointer() => IsReleased = true;
    }
}

namespace Cintoo.Viewer
{
    /// <summary>What a ProjectHandler reports back.</summary>
    public interface ProjectCallbacks
    {
        void onProjectsFetched(List<Project.Project> projects);
        void onProjectOpened(Scene.Workzone workzone);
        void onTagListsFetched(List<TagList> tag_lists);
        void onTagsFetched(List<Tag> tags);
        void onError(Error error_type, string error_description);
    }

    public class ProjectHandler
    {
        readonly ProjectCallbacks m_Callbacks;
        readonly ClientSession m_Session;
        bool m_Released;

        public ProjectHandler(ProjectCallbacks callbacks, ref ClientSession session)
        {
            m_Callbacks = callbacks ?? throw new ArgumentNullException(nameof(callbacks));
            m_Session = session;
        }

        public void fetchProjects() => Fail(Error.Login, "list the projects");
        public void openProject(string projectId) => Fail(Error.ProjectOpening, $"open project {projectId}");
        public void fetchTagLists(string projectId) => Fail(Error.TagListing, $"fetch the tag lists of project {projectId}");
        public void fetchTags(string projectId, string tagListId) => Fail(Error.TagListing, $"fetch tag list {tagListId} of project {projectId}");

        /// <summary>Frees the SDK's native handler; no request can be made afterwards.</summary>
        public void ReleasePointer() => m_Released = true;

        void Fail(Error error, string request)
        {
            string description;
            if (m_Released) description = $"Cannot {request}: the project handler has been released.";
            else if (m_Session == null || m_Session.IsReleased) description = $"Cannot {request}: there is no open Cintoo session.";
            else description = $"Cannot {request}: signing in to Cintoo at {m_Session.Url} failed, the Cintoo service is not reachable.";
            FrameLoop.MainThreadSynchronizationContext.Post(_ => m_Callbacks.onError(error, description), null);
        }
    }
}
