/*
 * Draws Lacia's crosshair overlays: a charge ring, a full "virus" ring with up to four ammunition
 * dots, and a ring of seven tier dots. Harmony postfixes on CrosshairManager attach this component
 * the first time a body with a LaciaController is the crosshair target, call Refresh on every
 * crosshair update, and hide everything when the manager is disabled. Refresh decides visibility,
 * builds the UI objects once under the manager's container, updates the virus ring, then draws
 * either the cross-region tiers or the charge ring. The charge ring fills blue to cyan, flashes
 * white when full, then pulses white to red at a rate scaled by attack speed.
 */
using System;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Lacia.RoR2Mod;

public sealed class LaciaChargeRing : MonoBehaviour {
  // Four-shot ammunition reuses the same ring textures and opposing pulse.
  public static readonly Color DeepBlue = new(.025f, .13f, .55f, 1f), ChargingColor = new(.12f, .72f, 1f, 1f), FullColor = new(1f, .075f, .045f, 1f);
  /// <summary>
  /// Diameter is in UI units; FullWhiteDuration and BasePulsePeriod are seconds, the period being
  /// one pulse cycle at attack speed 1.
  /// </summary>
  public const float Diameter = 74f, FullWhiteDuration = .14f, BasePulsePeriod = 1.2f;
  /// <summary>
  /// Static, so the generated textures are built once and shared by every ring instance.
  /// </summary>
  static Sprite ringSprite, glowSprite, edgeSprite, dotSprite;
  public const float VirusDiameter = 52f;
  /// <summary>
  /// virusPhase is a pulse phase kept in [0, 1); virusLastAt is the Time.time of the previous virus
  /// update, used to advance the phase by elapsed time.
  /// </summary>
  GameObject virusRoot; Image virusFill, virusGlow, virusEdge; readonly Image[] ammo = new Image[4]; bool virusWasActive; float virusPhase, virusLastAt;
  GameObject crossDots; readonly Image[] tiers = new Image[7];
  /// <summary>
  /// fullAt is the time progress first reached 1; lastPulseAt is the time the pulse phase was last
  /// advanced.
  /// </summary>
  CrosshairManager manager; CharacterBody target; LaciaController actor; GameObject root; Image fill, glow, edge; bool full; float fullAt, pulsePhase, lastPulseAt;
  public bool VirusVisible => virusRoot && virusRoot.activeInHierarchy;
  public RectTransform VirusTransform => virusRoot ? (RectTransform)virusRoot.transform : null;
  public Image VirusFill => virusFill;
  public Image[] AmmoImages => ammo;
  public bool Visible => root && root.activeInHierarchy;
  public float Progress => fill ? fill.fillAmount : 0f;
  public bool IsFull => full;
  public RectTransform RingTransform => root ? (RectTransform)root.transform : null;
  public Image FillImage => fill;
  public Image GlowImage => glow;
  public Image EdgeImage => edge;
  public float PulsePhase => pulsePhase;
  /// <summary>
  /// Cycles per second. Attack speed 2.4 gives 2.4 / 1.2 = 2 pulses a second; the .01 floor keeps
  /// the rate positive at zero attack speed, and with no target it is 1 / 1.2.
  /// </summary>
  public float PulseFrequency => Mathf.Max(.01f, target ? target.attackSpeed : 1f) / BasePulsePeriod;

  /// <summary>
  /// Call once at load; both targets are looked up by method name.
  /// </summary>
  public static void Install(Harmony harmony) {
    harmony.Patch(AccessTools.Method(typeof(CrosshairManager), "UpdateCrosshair"), postfix: new HarmonyMethod(typeof(LaciaChargeRing), nameof(AfterCrosshair)));
    harmony.Patch(AccessTools.Method(typeof(CrosshairManager), "OnDisable"), postfix: new HarmonyMethod(typeof(LaciaChargeRing), nameof(AfterDisable)));
  }

  /// <summary>
  /// Harmony fills __instance and targetBody by name, so targetBody must match the patched method's
  /// parameter. The component is only added for bodies carrying a LaciaController; once added, it
  /// stays and later targets are handled by Refresh hiding itself.
  /// </summary>
  static void AfterCrosshair(CrosshairManager __instance, CharacterBody targetBody) {
    var owner = __instance.GetComponent<LaciaChargeRing>();
    if (!owner) {
      if (!targetBody || !targetBody.GetComponent<LaciaController>()) return;
      owner = __instance.gameObject.AddComponent<LaciaChargeRing>();
      owner.manager = __instance;
    }
    owner.Refresh(targetBody);
  }
  /// <summary>
  /// Only hides; the built UI objects survive for the next enable.
  /// </summary>
  static void AfterDisable(CrosshairManager __instance) { var owner = __instance.GetComponent<LaciaChargeRing>(); if (owner) owner.Hide(); }
  /// <summary>
  /// Resetting the virus state makes the next activation restart its pulse from the start phase.
  /// </summary>
  public void Hide() { if (crossDots) crossDots.SetActive(false); HideCharge(); if (virusRoot) virusRoot.SetActive(false); virusWasActive = false; virusPhase = 0f; }
  void HideCharge() { if (root && root.activeSelf) root.SetActive(false); full = false; pulsePhase = 0f; }

  public void Refresh(CharacterBody body) {
    // A new target clears all overlays of the previous one; a null body leaves actor null.
    if (target != body) { Hide(); target = body; actor = body ? body.GetComponent<LaciaController>() : null; }
    // Shown only when this body is the local viewer's, alive, not in a vehicle, not hiding its
    // crosshair, and the vanilla crosshair is active.
    bool visible = manager && manager.cameraRigController && manager.cameraRigController.localUserViewer?.cachedBody == body && actor && body && body.healthComponent && body.healthComponent.alive && !body.hideCrosshair && !body.currentVehicle && manager.crosshairController && manager.crosshairController.gameObject.activeInHierarchy;
    var cross = body ? body.GetComponent<LaciaCrossController>() : null;
    bool crossActive = cross && (cross.Charging || cross.Recovering || cross.Projectile);
    // actor is dereferenced only when visible is true, which already required actor to be
    // non-null.
    if (!visible || (!actor.Charging && !actor.FourShotActive && !crossActive)) { Hide(); return; }
    if (!root) Build();
    // Build returns early without a container; root stays null and building is retried on the next
    // update.
    if (!root) return;
    RefreshVirus();
    // Runs after RefreshVirus, so the ammunition ring can show alongside either the cross tiers or
    // the charge ring; cross state takes priority over charging.
    if (crossActive) { RefreshCross(cross); return; }
    if (crossDots) crossDots.SetActive(false);
    if (!actor.Charging) { HideCharge(); return; }
    if (!root.activeSelf) root.SetActive(true);
    if (manager.crosshairController) RingTransform.position = manager.crosshairController.transform.position;
    float progress = Mathf.Clamp01(actor.ChargeProgress);
    fill.fillAmount = glow.fillAmount = edge.fillAmount = progress;
    if (progress < 1f) {
      full = false; pulsePhase = 0f;
      // At progress .5, SmoothStep gives .5 (halfway blue to cyan), rim alpha .12 + .415 = .535
      // and glow alpha .04 + .43 × .25 ≈ .15.
      fill.color = Color.Lerp(DeepBlue, ChargingColor, Mathf.SmoothStep(0f, 1f, progress));
      edge.color = new Color(1f, 1f, 1f, .12f + .83f * progress);
      glow.color = new Color(1f, 1f, 1f, .04f + .43f * progress * progress);
      return;
    }
    float now = Time.time;
    // First full frame: starts the white flash timer and the pulse clock together.
    if (!full) { full = true; fullAt = lastPulseAt = now; pulsePhase = 0f; }
    if (now - fullAt <= FullWhiteDuration) {
      fill.color = edge.color = Color.white;
      glow.color = new Color(1, 1, 1, .78f);
      // Kept current during the flash, though the pulse below also measures from the flash's end.
      lastPulseAt = now;
    } else {
      // Time counts from the later of the last update and the flash's end. With fullAt 10,
      // lastPulseAt 10.13 and now 10.16, delta is 10.16 − 10.14 = .02.
      float deltaTime = Mathf.Max(0f, now - Mathf.Max(lastPulseAt, fullAt + FullWhiteDuration));
      lastPulseAt = now;
      pulsePhase = Mathf.Repeat(pulsePhase + deltaTime * PulseFrequency, 1f);
      // Cosine ease: phase 0 gives 0 (white), phase .5 gives 1 (full red), then back.
      float transition = .5f - .5f * Mathf.Cos(pulsePhase * Mathf.PI * 2f);
      var innerColor = Color.Lerp(Color.white, FullColor, transition); innerColor.a = 1f - .12f * transition;
      fill.color = innerColor;
      var edgeColor = Color.Lerp(Color.white, FullColor, transition * .82f); edgeColor.a = 1f - .08f * transition;
      edge.color = edgeColor;
      var glowColor = Color.Lerp(Color.white, FullColor, transition * .6f); glowColor.a = Mathf.Lerp(.78f, .48f, transition);
      glow.color = glowColor;
    }
  }

  /// <summary>
  /// Independent of attack speed: the 4π factor gives two full white-red cycles per second.
  /// </summary>
  public static Color FlightIndicatorColor(float time) {
    float transition = .5f - .5f * Mathf.Cos(time * Mathf.PI * 4f);
    return Color.Lerp(Color.white, FullColor, transition);
  }

  void RefreshCross(LaciaCrossController cross) {
    root.SetActive(true); crossDots.SetActive(true);
    RingTransform.position = manager.crosshairController.transform.position;
    crossDots.transform.position = RingTransform.position;
    bool flight = cross.Projectile || cross.Recovering;
    float progress = cross.UiProgress;
    // Flight unlocks all seven dots; below 3 none; otherwise Tier(progress) + 1.
    int unlocked = flight ? 7 : progress < 3f ? 0 : LaciaCrossRules.Tier(progress) + 1;
    bool allTiers = unlocked == 7;
    var color = flight && cross.Projectile && cross.Projectile.DamageCapped ? FlightIndicatorColor(Time.time) : allTiers ? FullColor : ChargingColor;
    // Below 3 the ring fills over the first three units (1.5 gives .5); after that it refills each
    // whole unit, so 4.25 shows .25, until all tiers make it solid.
    float amount = flight ? 1f : progress < 3f ? progress / 3f : allTiers ? 1f : Mathf.Repeat(progress, 1f);
    fill.fillAmount = glow.fillAmount = edge.fillAmount = amount;
    fill.color = color; edge.color = new Color(color.r, color.g, color.b, .9f); glow.color = new Color(color.r, color.g, color.b, .35f);
    // Locked dots stay visible but faint at .18 alpha.
    for (int index = 0; index < 7; index++) tiers[index].color = new Color(color.r, color.g, color.b, index < unlocked ? 1f : .18f);
  }

  void RefreshVirus() {
    bool active = actor.FourShotActive;
    virusRoot.SetActive(active);
    if (!active) { virusWasActive = false; virusPhase = 0f; return; }
    VirusTransform.position = manager.crosshairController.transform.position;
    float now = Time.time;
    // Starting at phase .5 makes the first visible frame full red rather than white.
    if (!virusWasActive) { virusWasActive = true; virusPhase = .5f; virusLastAt = now; }
    // Advanced by real elapsed time at the same attack-speed rate as the charge pulse.
    virusPhase = Mathf.Repeat(virusPhase + Mathf.Max(0f, now - virusLastAt) * PulseFrequency, 1f);
    virusLastAt = now;
    float transition = .5f - .5f * Mathf.Cos(virusPhase * Mathf.PI * 2f);
    var innerColor = Color.Lerp(Color.white, FullColor, transition); innerColor.a = 1f - .12f * transition;
    virusFill.color = innerColor;
    var edgeColor = Color.Lerp(Color.white, FullColor, transition * .82f); edgeColor.a = 1f - .08f * transition;
    virusEdge.color = edgeColor;
    var glowColor = Color.Lerp(Color.white, FullColor, transition * .6f); glowColor.a = Mathf.Lerp(.78f, .48f, transition);
    virusGlow.color = glowColor;
    for (int index = 0; index < ammo.Length; index++) {
      // Shows the first FourShots dots; zero or less hides all, four or more shows all.
      ammo[index].gameObject.SetActive(index < actor.FourShots);
      ammo[index].color = innerColor;
    }
  }

  /// <summary>
  /// Each pixel's alpha depends on its distance from the 256-pixel texture's centre. Kind 0 is a
  /// hard ring from radius 102 to 112 with one-pixel soft edges, kind 1 a soft halo peaking at 113
  /// and cut off inside 109, kind 2 a thin rim at 111.7, and any other kind a solid disc of radius
  /// 80 fading over 5 pixels with a faint wider halo.
  /// </summary>
  static Sprite MakeSprite(string name, int kind) {
    var pixels = new Color32[256 * 256];
    for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++) {
      float distance = new Vector2(x + .5f - 128f, y + .5f - 128f).magnitude;
      float alpha = kind == 0 ? Mathf.Clamp01(112f - distance) * Mathf.Clamp01(distance - 102f)
        : kind == 1 ? Mathf.Exp(-.5f * Mathf.Pow((distance - 113f) / 4.8f, 2f)) * Mathf.Clamp01((distance - 109f) / 4f)
        : kind == 2 ? Mathf.Exp(-.5f * Mathf.Pow((distance - 111.7f) / .75f, 2f))
        : Mathf.Clamp01((80f - distance) / 5f) + .25f * Mathf.Exp(-.5f * Mathf.Pow((distance - 80f) / 12f, 2f));
      pixels[y * 256 + x] = new Color(1, 1, 1, alpha);
    }
    var texture = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
    // No mipmaps, and the CPU-side pixel copy is released after upload.
    texture.SetPixels32(pixels); texture.Apply(false, true);
    return Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(.5f, .5f), 100f);
  }

  void Build() {
    // Stretches a child to fill its parent as a radial fill starting at the top, clockwise, empty;
    // it reads root.layer, so root must exist before any call. raycastTarget off keeps the overlay
    // from intercepting pointer input.
    Image Make(string name, Sprite sprite, RectTransform parent) {
      var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image)) { layer = root.layer };
      var rt = (RectTransform)go.transform; rt.SetParent(parent, false);
      rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
      var image = go.GetComponent<Image>(); image.sprite = sprite; image.raycastTarget = false;
      image.type = Image.Type.Filled; image.fillMethod = Image.FillMethod.Radial360; image.fillOrigin = (int)Image.Origin360.Top; image.fillClockwise = true; image.fillAmount = 0f;
      return image;
    }
    if (!manager.container) return;
    if (!ringSprite) {
      ringSprite = MakeSprite("Lacia ring core", 0);
      glowSprite = MakeSprite("Lacia outer glow", 1);
      edgeSprite = MakeSprite("Lacia white rim", 2);
    }
    root = new GameObject("Lacia charge ring", typeof(RectTransform)); root.layer = manager.container.gameObject.layer;
    var rootTransform = (RectTransform)root.transform; rootTransform.SetParent(manager.container, false);
    rootTransform.anchorMin = rootTransform.anchorMax = rootTransform.pivot = new Vector2(.5f, .5f); rootTransform.sizeDelta = Vector2.one * Diameter;
    // Creation order is draw order: glow beneath, fill, rim on top.
    glow = Make("Progressive outer glow", glowSprite, rootTransform);
    fill = Make("Clockwise charge", ringSprite, rootTransform);
    edge = Make("Progressive white rim", edgeSprite, rootTransform);
    virusRoot = new GameObject("Lacia P Virus ring and ammunition", typeof(RectTransform)); virusRoot.layer = root.layer;
    var virusTransform = (RectTransform)virusRoot.transform; virusTransform.SetParent(manager.container, false);
    virusTransform.anchorMin = virusTransform.anchorMax = virusTransform.pivot = new Vector2(.5f, .5f); virusTransform.sizeDelta = Vector2.one * VirusDiameter;
    virusGlow = Make("Virus glow", glowSprite, virusTransform);
    virusFill = Make("Virus full ring", ringSprite, virusTransform);
    virusEdge = Make("Virus rim", edgeSprite, virusTransform);
    // The virus ring always shows as a closed circle; only its colour pulses.
    virusGlow.fillAmount = virusEdge.fillAmount = virusFill.fillAmount = 1f;
    if (!dotSprite) dotSprite = MakeSprite("Lacia ammunition dot", 3);
    for (int index = 0; index < 4; index++) {
      ammo[index] = Make("Virus shot " + (index + 1), dotSprite, virusTransform);
      // Simple type ignores the zero fill amount Make set, so the dot draws whole.
      ammo[index].type = Image.Type.Simple;
      var transform = (RectTransform)ammo[index].transform; transform.pivot = transform.anchorMin = transform.anchorMax = new Vector2(.5f, .5f); transform.sizeDelta = Vector2.one * 8f;
      // Angles are −34.5°, −11.5°, 11.5° and 34.5°; with the negated cosine the four dots form an
      // arc below the centre at radius 47, just outside the 52-unit virus ring.
      float angle = (index - 1.5f) * 23f * Mathf.Deg2Rad;
      transform.anchoredPosition = new Vector2(Mathf.Sin(angle) * 47f, -Mathf.Cos(angle) * 47f);
    }
    crossDots = new GameObject("Lacia cross-region seven tiers", typeof(RectTransform)); crossDots.layer = root.layer;
    var crossTransform = (RectTransform)crossDots.transform; crossTransform.SetParent(manager.container, false);
    crossTransform.anchorMin = crossTransform.anchorMax = crossTransform.pivot = new Vector2(.5f, .5f); crossTransform.sizeDelta = Vector2.one * Diameter;
    for (int index = 0; index < 7; index++) {
      tiers[index] = Make("Cross-region tier " + (index + 1), dotSprite, crossTransform);
      tiers[index].type = Image.Type.Simple;
      var transform = (RectTransform)tiers[index].transform; transform.pivot = transform.anchorMin = transform.anchorMax = new Vector2(.5f, .5f); transform.sizeDelta = Vector2.one * 7f;
      // The first dot sits at the top and each next one steps 360/7 ≈ 51.4° clockwise, at radius
      // 51.
      float angle = (90f - index * 360f / 7f) * Mathf.Deg2Rad;
      transform.anchoredPosition = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 51f;
    }
    // Everything starts hidden; Refresh activates only what the current state needs.
    root.SetActive(false); virusRoot.SetActive(false); crossDots.SetActive(false);
  }
  /// <summary>
  /// The UI objects are parented to the manager's container, not to this object, so they must be
  /// destroyed explicitly.
  /// </summary>
  void OnDestroy() {
    if (crossDots) Destroy(crossDots);
    if (root) Destroy(root);
    if (virusRoot) Destroy(virusRoot);
  }
}
