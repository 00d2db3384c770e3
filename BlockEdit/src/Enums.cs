/*
 * Mode values for the editor's tools, camera movement, drawing actions and painting actions.
 */
namespace BlockEdit
{
	public enum EToolMode
	{
		Draw,
		Select,
		Paint,
		Sun,
	}

	public enum ECameraMode
	{
		Rotate,
		Move,
	}

	public enum EDrawMode
	{
		None,
		Select,
		Add,
		Delete,
	}

	public enum EPaintMode
	{
		Paint,
		Fill,
		ColorPick,
	}
}
