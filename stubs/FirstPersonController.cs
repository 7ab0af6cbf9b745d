// Stand-in for the FirstPersonController of Unity's Standard Assets, written for this project: only the fields src/ sets.
// It does not move the player; the host does.
using UnityEngine;

namespace UnityStandardAssets.Characters.FirstPerson
{
	public class FirstPersonController : MonoBehaviour
	{
		public float m_GravityMultiplier = 2;
		public bool m_Jump;
	}
}
