// Stand-in for the engine's scenes (UnityEngine.SceneManagement): one loaded scene holds every object. Only what the plug-in uses.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        int m_handle;

        internal static Scene Active
        {
            // Every call gives handle 1, so all scenes compare equal in this stub; Unity gives
            // each loaded scene its own handle.
            get { return new Scene { m_handle = 1 }; }
        }

        public bool isLoaded
        {
            get { return m_handle != 0; }
        }

        public bool IsValid()
        {
            return m_handle != 0;
        }

        public static bool operator ==(Scene lhs, Scene rhs)
        {
            return lhs.m_handle == rhs.m_handle;
        }

        public static bool operator !=(Scene lhs, Scene rhs)
        {
            return lhs.m_handle != rhs.m_handle;
        }

        public override bool Equals(object other)
        {
            return other is Scene && ((Scene)other).m_handle == m_handle;
        }

        public override int GetHashCode()
        {
            return m_handle;
        }
    }
}
