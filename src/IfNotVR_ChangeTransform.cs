/*
 * Applies a fixed local position, rotation, scale and optional layer at start. While time is
 * slowed, the user can then move the object with a middle click, and the spot is saved in prefs
 * for later starts. It can also keep the renderer hidden until the AdvancingPastLobby message
 * arrives.
 */
using UnityEngine;

public class IfNotVR_ChangeTransform : MonoBehaviour {
    public Vector3 pos;

    public Vector3 rot;

    public Vector3 scale;

    public bool changeLayer;

    public int newLayer;

    public bool allowUserRepositioning;

    public bool hideUntilGameplayStart;

    /// <summary>
    /// Half-ranges that map a normalized mouse value of -1..1 to local x and y before clamping.
    /// </summary>
    private float xTargetMax = 180f;

    private float yTargetMax = 100f;

    /// <summary>
    /// Hard limits, as (min, max), for the dragged and saved position.
    /// </summary>
    private Vector2 xAbsoluteBounds = new Vector2(-78f, 180f);

    private Vector2 yAbsoluteBounds = new Vector2(-100f, 44f);

    private Renderer myRenderer;

    private void Start()
    {
        base.transform.localPosition = this.pos;
        base.transform.localRotation = Quaternion.Euler(this.rot);
        base.transform.localScale = this.scale;
        if (this.changeLayer)
        {
            base.gameObject.layer = this.newLayer;
        }
        // A saved position from an earlier click overrides pos for x and y. Both keys must exist,
        // and z is kept.
        if (this.allowUserRepositioning && PlayerPrefs.HasKey("videoscreenX") && PlayerPrefs.HasKey("videoscreenY"))
        {
            base.transform.localPosition = new Vector3(PlayerPrefs.GetFloat("videoscreenX"), PlayerPrefs.GetFloat("videoscreenY"), base.transform.localPosition.z);
        }
        if (this.hideUntilGameplayStart)
        {
            this.myRenderer = base.GetComponent<Renderer>();
            this.myRenderer.enabled = false;
        }
    }

    private void OnEnable()
    {
        Messenger.AddListener("AdvancingPastLobby", OnAdvancingPastLobby);
    }

    private void OnDisable()
    {
        Messenger.RemoveListener("AdvancingPastLobby", OnAdvancingPastLobby);
    }

    private void OnAdvancingPastLobby()
    {
        if (this.hideUntilGameplayStart && this.myRenderer != null)
        {
            this.myRenderer.enabled = true;
        }
    }

    private void Update()
    {
        // Repositioning works only while timeScale is under 0.5, and only on the frame the middle
        // button goes down.
        if (this.allowUserRepositioning && Time.timeScale < 0.5f && Input.GetMouseButtonDown(2))
        {
            float mouseX = Input.mousePosition.x / (float)Screen.width;
            mouseX = mouseX * 2f - 1f;
            float mouseY = Input.mousePosition.y / (float)Screen.height;
            mouseY = mouseY * 2f - 1f;
            Debug.Log("mousepos:" + mouseX.ToString() + ", " + mouseY.ToString());
            // For example, a click at screen center with scale x of 40 gives mouseX 0 and targetX
            // 0 + 20 = 20, which lies inside -78..180. A click at the far right gives 180 + 20 =
            // 200, which is clamped to 180. Y subtracts half the scale instead.
            float targetX = mouseX * this.xTargetMax + base.transform.localScale.x / 2f;
            float targetY = mouseY * this.yTargetMax - base.transform.localScale.y / 2f;
            float clampedX = Mathf.Min(this.xAbsoluteBounds.y, Mathf.Max(targetX, this.xAbsoluteBounds.x));
            float clampedY = Mathf.Min(this.yAbsoluteBounds.y, Mathf.Max(targetY, this.yAbsoluteBounds.x));
            base.transform.localPosition = new Vector3(clampedX, clampedY, base.transform.localPosition.z);
            PlayerPrefs.SetFloat("videoscreenX", clampedX);
            PlayerPrefs.SetFloat("videoscreenY", clampedY);
        }
    }
}
