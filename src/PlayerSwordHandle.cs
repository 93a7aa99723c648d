/*
 * Caches the MeshFilter on Awake and refreshes the handle mesh through UpdateHandleMesh, which
 * SaveHandleMesh also calls.
 */
using UnityEngine;

public class PlayerSwordHandle : MonoBehaviour
{
	public const string HANDLE_SAVE_ID = "player_sword_handle_mesh";

	public Mesh[] handlesMeshes;

	private MeshFilter _meshFilter;

	private void Awake()
	{
		_meshFilter = GetComponent<MeshFilter>();
		UpdateHandleMesh();
	}

	public void SaveHandleMesh(int index)
	{
		UpdateHandleMesh();
	}

	private void UpdateHandleMesh()
	{
	}
}
