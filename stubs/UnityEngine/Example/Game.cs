// Example input for AlreTro (see the README): a small game script assembly linked against the UnityEngine stand-in.
using System.Text;
using UnityEngine;
using UnityEngine.Scripting;

namespace Game
{
	public class Player : MonoBehaviour
	{
		private int _score;

		public void Update()
		{
			_score = Scoring.Add(_score, 1);
			Debug.Log(new StringBuilder("score ").Append(_score).ToString());
		}

		public void Teleport()
		{
			Debug.LogWarning("never called");
		}
	}

	public static class Scoring
	{
		public static int Add(int score, int points)
		{
			return score + points;
		}
	}

	[Preserve]
	public class SaveSystem
	{
		public void Save()
		{
		}
	}

	public class UnusedInventory
	{
		public void Sort()
		{
		}
	}
}
