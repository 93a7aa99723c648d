/*
 * Builds the insight upgrade shop for one NPC. It fetches that NPC's progress entries, spawns one
 * button per entry and places them as a radial tree around the center. It then relaxes that layout
 * with a short force simulation spread over many frames, and finally draws a line from each entry
 * to its predecessor. Later refreshes only update the state of the existing buttons. Selecting a
 * button fills a detail page whose buy button reflects ownership and affordability, and Buy needs
 * that selection to have been made through UpdateShopToItem first.
 */
using Fusion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static NetworkHandler;
using static ProgressHandler;
using Object = UnityEngine.Object;

public class ProgressShopInsight : MonoBehaviour
{
    [Header("Configuration")]
    public string npcId;

    /// <summary>
    /// Prefab spawned once per progress entry; it must carry a ProgressItemUI and a RectTransform,
    /// both of which are fetched from it.
    /// </summary>
    public GameObject progressItemButton;
    /// <summary>
    /// Parent of the spawned buttons. Its rect size bounds the force layout, and its center is the
    /// origin for every node position computed here.
    /// </summary>
    public Transform progressLayoutGroup;
    public TMPro.TextMeshProUGUI txtAmountCurrency;
    public GameObject lockedMessage;
    public ParticleSystem buyParticles;

    [Header("Connection Lines")]
    public GameObject linePrefab;
    public Transform connections;

    [Header("Layout Settings")]
    [SerializeField] private float _nodeSize = 5f; // 100f * 0.05f = 5f
    /// <summary>
    /// Ring radius for the first level of nodes; each deeper tree level adds _radiusStep on top.
    /// </summary>
    [SerializeField] private float _baseRadius = 9f; // 180f * 0.05f = 9f
    [SerializeField] private float _radiusStep = 7f; // 140f * 0.05f = 7f

    [Header("Detail Page")]
    public GameObject detailPage;
    public TMPro.TextMeshProUGUI txtName;
    public TMPro.TextMeshProUGUI txtDesc;
    public Button buyButton;
    public Image imgItemSprite;
    public TMPro.TextMeshProUGUI buyButtonText;
    public Animator animo;
    public RectTransform hoverInformation;
    public GameObject warningInsightUpdate;

    /// <summary>
    /// Filled in spawn order on the first setup only; index i here is node i in every array of the
    /// force simulation.
    /// </summary>
    private List<ProgressItemUI> _progressItemUIs = new List<ProgressItemUI>();

    /// <summary>
    /// Replaced on every SetupShop call, while the button list above is built only once.
    /// </summary>
    private ProgressDiskRepresentation[] _progressItems;
    /// <summary>
    /// Written by UpdateShopToItem and read by Buy; it stays null until some item has been
    /// selected.
    /// </summary>
    private ProgressItemUI _currentSelectedProgressItem;
    /// <summary>
    /// Makes only the first SetupShop call spawn buttons and run the layout; later calls take the
    /// refresh path.
    /// </summary>
    private bool _isFirstSetup = true;

    /// <summary>
    /// Static, so it outlives shop instances; the next shop to wake shows the update warning once
    /// and clears the flag.
    /// </summary>
    public static bool INSIGHT_UPDATE_HAPPENED = false;

    public GameHandler GI => GameHandler.INSTANCE;

    private void Awake()
    {
        if (INSIGHT_UPDATE_HAPPENED)
        {
            warningInsightUpdate.SetActive(true);
            INSIGHT_UPDATE_HAPPENED = false;
        }

        // Joins, leaves and handler initialization each rerun SetupShop, so the lock message,
        // insight count and button states follow the session.
        GameHandler.INSTANCE.AfterPlayerJoined += OnPlayerPresenceChanged;
        GameHandler.INSTANCE.PlayerLeft += OnPlayerPresenceChanged;
        GameHandler.INSTANCE.GameHandlerInitialized += Instance_GameHandlerInitialized;
    }

    private void OnPlayerPresenceChanged(PlayerRef pPlayerRef)
    {
        SetupShop();
    }

    private void Instance_GameHandlerInitialized(bool pWasFirstLoad)
    {
        SetupShop();
        // Initialization also closes the detail page, so no earlier selection stays on screen.
        detailPage.SetActive(false);
    }

    /// <summary>
    /// Fills the detail page for the chosen button and remembers it for Buy. An item already bought
    /// hides the buy button, and the hover box is closed.
    /// </summary>
    public void UpdateShopToItem(ProgressItemUI ui)
    {
        detailPage.SetActive(true);
        _currentSelectedProgressItem = ui;
        hoverInformation.gameObject.SetActive(false);

        txtName.text = ui.progressRepresentation.GetLocalizedName();
        txtDesc.text = ui.progressRepresentation.GetLocalizedDesc();
        imgItemSprite.sprite = ui.progressRepresentation.sprite;

        bool isBoughtAlready = ui.progressRepresentation.IsBought();

        buyButton.gameObject.SetActive(!isBoughtAlready);

        // Affordability is price <= Insight. With 3 insight and a price of 5, the button is
        // disabled and reads the cant-afford text followed by (3/5); with 5 insight it is enabled
        // and shows the buy text plus 5.
        var canAfford = ui.progressRepresentation.price <= GameHandler.INSTANCE.playerLiving.Insight;
        buyButton.interactable = canAfford;
        buyButtonText.text = canAfford
            ? LocalizationInterpreter.GetTranslation("insight_shop_buy_for") + " " + ui.progressRepresentation.price.ToString()
              : LocalizationInterpreter.GetTranslation("insight_shop_cant_afford") + " (" + GameHandler.INSTANCE.playerLiving.Insight.ToString() + "/" + ui.progressRepresentation.price.ToString() + ")";
        // Unaffordable prices show in dark red instead of white.
        buyButtonText.color = canAfford ? Color.white : new Color(0.2f, 0f, 0f);
    }

    /// <summary>
    /// Buy does no price or ownership check itself. It relies on the button state that
    /// UpdateShopToItem set for _currentSelectedProgressItem.
    /// </summary>
    public void Buy()
    {
        AudioManager.INSTANCE.PlaySoundLocal(Enum_Sounds.upgrade_unlock, transform.position, 1, 1f);
        // The purchase is applied before the button refresh, so UpdateInfosInsight sees the bought
        // state.
        _currentSelectedProgressItem.progressRepresentation.OnBuy();
        _currentSelectedProgressItem.UpdateInfosInsight(this, _currentSelectedProgressItem.progressRepresentation);
        _currentSelectedProgressItem.OnButtonPress();
        // Particles jump to the bought button before playing, so the burst appears on that node.
        buyParticles.transform.position = _currentSelectedProgressItem.transform.position;
        buyParticles.Play();

        GI.InvokeModdingEvent(GI.e_onProgressBought, npcId, _currentSelectedProgressItem.progressRepresentation);
        // By this point the first setup has run, so this only refreshes every button. It does not
        // rebuild the tree.
        SetupShop();

        txtAmountCurrency.text = GameHandler.INSTANCE.playerLiving.Insight.ToString();
        warningInsightUpdate.SetActive(false);
    }

    // ================= HOVER INFO =================
    public void ShowHoverInfo(Vector3 pos, string text)
    {
        // The box is placed at the given position and its first text child gets the text;
        // UpdateShopToItem hides it again.
        hoverInformation.gameObject.SetActive(true);
        hoverInformation.transform.position = pos;
        hoverInformation.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = text;
        
    }

    // ================= LINES =================
    private GameObject DrawLineSegment(Vector2 startPos, Vector2 endPos)
    {
        // Creates one connector under connections, stretched and rotated to span from startPos to
        // endPos. SetAsFirstSibling puts it first among the siblings, so later siblings render
        // over it.
        GameObject lineObj = Instantiate(linePrefab, connections);
        lineObj.transform.SetAsFirstSibling();
        RectTransform lineRT = lineObj.GetComponent<RectTransform>();
        lineRT.localRotation = Quaternion.identity;
        lineRT.localScale = Vector3.one;
        lineRT.anchorMin = new Vector2(0.5f, 0.5f);
        lineRT.anchorMax = new Vector2(0.5f, 0.5f);
        // A pivot at the left middle makes rotation turn the line around startPos, so the far end
        // lands on endPos.
        lineRT.pivot = new Vector2(0, 0.5f);

        Vector2 dir = endPos - startPos;
        float distance = dir.magnitude;

        lineRT.anchoredPosition = startPos;
        // The width is the segment length and the height is a fixed 0.5. From (0,0) to (3,4) this
        // gives width 5 and an angle of Atan2(4,3), about 53.13 degrees.
        lineRT.sizeDelta = new Vector2(distance, 0.5f);
        float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
        lineRT.localRotation = Quaternion.Euler(0, 0, angle);

        return lineObj;
    }




    public void SetupShop()
    {
        // Single player never shows the lock. Otherwise the lock shows unless every player has the
        // insight shop unlocked.
        if (GameHandler.INSTANCE.IsSinglePlayer())
        {
            lockedMessage.gameObject.SetActive(false);
        }
        else
        {
            var alPlayers = GameHandler.INSTANCE.GetAllPlayers();
            lockedMessage.gameObject.SetActive(!alPlayers.All(x => (bool)x.playerController.networkHasUnlockedInsightShop));
        }
        // Entries are fetched again on every call, but buttons exist only for the entries present
        // at the first call.
        _progressItems = GameHandler.INSTANCE.progressHandler.GetProgressesByNpc(npcId).ToArray();

        if (_isFirstSetup)
        {
            // Hashing the id puts each spawned button at the same start offset every time. The x
            // and y parts use the same expression, so the offset lies on the diagonal.
            foreach (var item in _progressItems)
            {
                // Leichte deterministische Verschiebung für organisches Gefühl
                Vector2 randomOffset = new Vector2(
                    (Util.GetDeterministicStringHash(item.id) % 10) - 5,
                    (Util.GetDeterministicStringHash(item.id) % 10) - 5
                ) * 0.1f;

                var uiObj = Instantiate(progressItemButton, progressLayoutGroup, false)
                    .GetComponent<ProgressItemUI>();
                uiObj.progressRepresentation = item;
                // LayoutRadialTree overwrites this for every node it reaches from a root. Only
                // unreached nodes keep the offset as their layout position.
                uiObj.GetComponent<RectTransform>().anchoredPosition = randomOffset;

                _progressItemUIs.Add(uiObj);
            }

            LayoutRadialTree();
            // The force pass runs as a coroutine, so it finishes over later frames, after
            // SetupShop has already returned.
            StartCoroutine(ApplyLayoutPhysicsAndDrawConnections());
        }
        else
        {
            foreach (var ui in _progressItemUIs)
            {
                // The refresh path only updates existing buttons; positions and connection lines
                // stay untouched.
                ui.UpdateInfosInsight(this, ui.progressRepresentation);
            }
        }

        _isFirstSetup = false;
        txtAmountCurrency.text = (GameHandler.INSTANCE.playerLiving.Insight).ToString();
    }

    /// <summary>
    /// Relaxes the radial layout with a damped force simulation, drawing one step per frame. It
    /// then draws the connection lines and refreshes the buttons.
    /// </summary>
    private IEnumerator ApplyLayoutPhysicsAndDrawConnections()
    {
        // warte einen Frame für korrektes Layout-Update
        yield return null;
        // After one frame and a forced canvas update, the layout rect size read below is current.
        Canvas.ForceUpdateCanvases();

        RectTransform layoutRect = progressLayoutGroup.GetComponent<RectTransform>();
        Vector2 layoutSize = layoutRect.rect.size;
        Vector2 halfSize = layoutSize * 0.5f;

        // Node centers are kept half a node inside the rect. A 100 by 60 rect with node size 5
        // gives x in [-47.5, 47.5] and y in [-27.5, 27.5].
        float nodeHalf = _nodeSize * 0.5f;
        float minX = -halfSize.x + nodeHalf;
        float maxX = halfSize.x - nodeHalf;
        float minY = -halfSize.y + nodeHalf;
        float maxY = halfSize.y - nodeHalf;

        // Physics-Parameter
        int iterations = 200;           // Mehr Iterationen für stabilere Verteilung
        float dt = 0.08f;              // Kleinerer Zeitschritt für weniger Jitter
        float repulsionStrength = 50f; // Höhere Abstoßung für Platzbedarf
        float damping = 0.8f;          // Höhere Dämpfung für weniger Chaos
        float boundaryAttraction = 0.5f;
        float edgeConstraintStrength = 0.3f; // Stärkere Edge-Constraints
        // With the default node size of 5, this is 7.5, and maxEdgeLength is 10.625.
        float minNodeDistance = _nodeSize * 1.5f; // Minimale Distanz zwischen Knoten
        float maxEdgeLength = _nodeSize * 2.125f; // Maximale Länge der Verbindungs-Edges (17f * 0.125f = 2.125f)
        // Limits how far, in layout units, any node may move from its radial position, so the tree
        // shape survives the simulation.
        float maxDrift = 15f;          // Maximale Drift vom ursprünglichen Layout
        // At zero, both subtree centering forces below add nothing; only the sibling distance
        // correction acts.
        float centeringStrength = 0f; // Sanftes Zentrieren von Subbäumen

        int count = _progressItemUIs.Count;
        Vector2[] positions = new Vector2[count];
        Vector2[] velocities = new Vector2[count];
        int[] parentIndex = new int[count];
        List<int>[] childrenIndices = new List<int>[count];

        // Initialisiere aus aktuellem anchoredPosition
        for (int i = 0; i < count; i++)
        {
            var rt = _progressItemUIs[i].GetComponent<RectTransform>();
            positions[i] = rt.anchoredPosition;
            velocities[i] = Vector2.zero;
            childrenIndices[i] = new List<int>();

            // finde Parent-Index (per Id)
            string predecessorId = _progressItemUIs[i].progressRepresentation.predecessor;
            // -1 marks a node with no predecessor or with a predecessor id that no button carries.
            // A matched id takes the first button with that id.
            parentIndex[i] = -1;
            if (!string.IsNullOrEmpty(predecessorId))
            {
                for (int j = 0; j < count; j++)
                {
                    if (_progressItemUIs[j].progressRepresentation.id == predecessorId)
                    {
                        parentIndex[i] = j;
                        break;
                    }
                }
            }
        }

        // Baue Children-Liste aus parentIndex
        for (int k = 0; k < count; k++)
        {
            if (parentIndex[k] >= 0)
                childrenIndices[parentIndex[k]].Add(k);
        }

        // Speichere ursprüngliche Positionen für Drift-Begrenzung
        Vector2[] originalPositions = (Vector2[])positions.Clone();

        for (int iter = 0; iter < iterations; iter++)
        {
            // --- Repulsion (alle Knotenpaare) mit Mindestabstand ---
            Vector2[] forces = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                for (int j = i + 1; j < count; j++)
                {
                    Vector2 delta = positions[i] - positions[j];
                    // The distance is clamped to 0.1 so the inverse-square term cannot divide by
                    // zero. Exactly coincident nodes still get no push, because a zero delta
                    // normalizes to zero.
                    float dist = Mathf.Max(delta.magnitude, 0.1f);
                    
                    // Verstärkte Abstoßung bei zu geringem Abstand
                    float overlap = minNodeDistance - dist;
                    Vector2 repulsion;
                    // Closer than minNodeDistance, the push grows linearly: at distance 5 the
                    // overlap is 2.5 and the magnitude is 50*2+25 = 125. Further out, it is
                    // 50/d^2, so 0.5 at distance 10.
                    if (overlap > 0f)
                    {
                        // Starke Abstoßung bei zu geringem Abstand
                        repulsion = delta.normalized * (repulsionStrength * 2f + overlap * 10f);
                    }
                    else
                    {
                        // Normale Abstoßung
                        repulsion = delta.normalized * (repulsionStrength / (dist * dist));
                    }
                    
                    // Each pair is visited once and receives equal and opposite forces.
                    forces[i] += repulsion;
                    forces[j] -= repulsion;
                }
            }

            // --- Boundary attraction + harte Begrenzung ---
            for (int i = 0; i < count; i++)
            {
                // Nodes inside 70% of the half extent on an axis are pushed outward on that axis.
                // With a half width of 50 and x = 10, relX is 0.2 and the push is 0.5*(0.7-0.2) =
                // 0.25. Mathf.Sign returns 1 for 0, so a node exactly on an axis goes positive.
                Vector2 pos = positions[i];
                
                // Berechne relative Position zum Zentrum (0 = Mitte, 1 = Rand)
                float relX = Mathf.Abs(pos.x) / halfSize.x;
                float relY = Mathf.Abs(pos.y) / halfSize.y;
                
                // Innerhalb von 70% vom Zentrum: nach außen drücken
                if (relX < 0.7f)
                    forces[i].x += Mathf.Sign(pos.x) * boundaryAttraction * (0.7f - relX);
                if (relY < 0.7f)
                    forces[i].y += Mathf.Sign(pos.y) * boundaryAttraction * (0.7f - relY);
                
                // Harte Begrenzung - absolute Zonen
                if (pos.x < minX)
                {
                    // A node past a bound gets a spring back of twice its overshoot; forces and
                    // the drift clamp together decide where it ends up.
                    forces[i].x += (minX - pos.x) * 2f;
                }
                else if (pos.x > maxX)
                {
                    forces[i].x -= (pos.x - maxX) * 2f;
                }
                
                if (pos.y < minY)
                {
                    forces[i].y += (minY - pos.y) * 2f;
                }
                else if (pos.y > maxY)
                {
                    forces[i].y -= (pos.y - maxY) * 2f;
                }
            }

            // --- Edge-Längenkonstanz ---
            for (int i = 0; i < count; i++)
            {
                if (parentIndex[i] >= 0)
                {
                    int pi = parentIndex[i];
                    Vector2 delta = positions[pi] - positions[i];
                    float dist = delta.magnitude;
                    // Only edges longer than maxEdgeLength pull. The child moves toward its
                    // parent, and the parent gets half the opposite force.
                    if (dist > maxEdgeLength)
                    {
                        Vector2 force = delta.normalized * (dist - maxEdgeLength) * edgeConstraintStrength;
                        forces[i] += force;
                        forces[pi] -= force * 0.5f; // Parent bewegt sich weniger
                    }
                }
            }

            // --- Subbaum-Zentrierung (nur intern): jeder Elternknoten bleibt etwa in der Mitte seiner Kinder ---
            // WICHTIG: Nur interne Gruppierung, kein Zug von Geschwistern
            for (int i = 0; i < count; i++)
            {
                var children = childrenIndices[i];
                // isParent is true when node i has a parent, that is, when it is not a root.
                bool isParent = parentIndex[i] >= 0;
                bool hasChildren = children.Count > 0;
                
                // Nur wenn selbst beide Beziehungsebenen vorhanden
                if (isParent && hasChildren)
                {
                    // For a non-root, this center averages its parent and its children; count + 1
                    // in the divisor accounts for the parent.
                    Vector2 childrenCenter = positions[parentIndex[i]];
                    foreach (int ci in children)
                        childrenCenter += positions[ci];
                    childrenCenter /= (children.Count + 1);
                    
                    Vector2 toCenter = childrenCenter - positions[i];
                    forces[i] += toCenter * centeringStrength;
                }
                // Nur für top-level Knoten mit mehreren Kindern - nur interne Zentrierung
                else if (!isParent && children.Count >= 2)
                {
                    Vector2 childrenCenter = Vector2.zero;
                    foreach (int ci in children)
                        childrenCenter += positions[ci];
                    childrenCenter /= children.Count;
                    Vector2 toCenter = childrenCenter - positions[i];
                    forces[i] += toCenter * centeringStrength;
                }
                
                // Zusätzliche Edge-Längen-Konstanz für Geschwister im selben Unterbaum
                if (children.Count >= 2)
                {
                    // Children of one node are nudged toward their average distance from it. With
                    // distances 8 and 12 the average is 10, so the first gets 0.6 outward and the
                    // second 0.6 inward along their own directions.
                    float avgDist = 0f;
                    foreach (int ci in children)
                        avgDist += (positions[ci] - positions[i]).magnitude;
                    avgDist /= children.Count;
                    
                    foreach (int ci in children)
                    {
                        Vector2 delta = positions[ci] - positions[i];
                        float dist = delta.magnitude;
                        // Children almost on top of their parent are skipped, since their
                        // direction is undefined.
                        if (dist > 0.1f)
                        {
                            float correction = (avgDist - dist) * 0.3f;
                            forces[ci] += delta.normalized * correction;
                        }
                    }
                }
            }

            // --- Integration + Damping ---
            for (int i = 0; i < count; i++)
            {
                // Velocity takes the force step and is damped before it moves the position. With
                // damping 0.8, a node under no force loses a fifth of its speed each iteration.
                velocities[i] = (velocities[i] + forces[i] * dt) * damping;
                positions[i] += velocities[i] * dt;
                
                // Begrenze Drift vom ursprünglichen Layout
                Vector2 offsetFromOriginal = positions[i] - originalPositions[i];
                // A node further than maxDrift from its radial position is pulled back onto that
                // circle, keeping its direction.
                if (offsetFromOriginal.magnitude > maxDrift)
                {
                    positions[i] = originalPositions[i] + offsetFromOriginal.normalized * maxDrift;
                }
            }

            // --- Schreibe Positionen in UI (jede Iteration, günstig genug bei ~30-100 Items) ---
            for (int i = 0; i < count; i++)
            {
                _progressItemUIs[i].GetComponent<RectTransform>().anchoredPosition = positions[i];
            }

            // Yielding each iteration spreads the 200 steps over 200 frames, so the nodes visibly
            // settle.
            yield return null;
        }

        // Jetzt Linien zeichnen, basierend auf final positions
        DrawConnectionLines();

        // Update Canvas-Information erneut
        foreach (var ui in _progressItemUIs)
            ui.UpdateInfosInsight(this, ui.progressRepresentation);
    }

    private void DrawConnectionLines()
    {
        foreach (var progressItem in _progressItems)
        {
            var predecessorId = progressItem.predecessor;

            if (!string.IsNullOrEmpty(predecessorId))
            {
                // Despite its name, predecessorUI is the entry's own button and fromUi is its
                // predecessor's. First throws if no button carries the id, for example an entry
                // added after the first setup.
                var predecessorUI = _progressItemUIs.First(x => x.progressRepresentation.id == progressItem.id);
                var fromUi = _progressItemUIs.First(x => x.progressRepresentation.id == predecessorId);

                var line = DrawLineSegment(
                        predecessorUI.GetComponent<RectTransform>().anchoredPosition,
                        fromUi.GetComponent<RectTransform>().anchoredPosition
                        );

                // Linie im UI speichern
                predecessorUI.predecessorLine = line.GetComponent<Image>();
            }
        }
    }

    /// <summary>
    /// Places every node reachable from a root on rings around the origin. Each subtree gets an
    /// angular sector proportional to its leaf count.
    /// </summary>
    private void LayoutRadialTree()
    {
        // Baue Kindern-Liste
        Dictionary<string, List<ProgressItemUI>> childrenDict = new Dictionary<string, List<ProgressItemUI>>();
        var roots = new List<ProgressItemUI>();

        foreach (var ui in _progressItemUIs)
        {
            var predecessorId = ui.progressRepresentation.predecessor;
            // Entries without a predecessor become roots; all others are grouped under their
            // predecessor's id, even if no button carries that id.
            if (string.IsNullOrEmpty(predecessorId))
            {
                roots.Add(ui);
                continue;
            }

            if (!childrenDict.ContainsKey(predecessorId))
                childrenDict[predecessorId] = new List<ProgressItemUI>();
            childrenDict[predecessorId].Add(ui);
        }

        // Falls es keinen Root gibt, wähle den ersten
        if (roots.Count == 0 && _progressItemUIs.Count > 0)
            roots.Add(_progressItemUIs[0]);

        // Berechne Subtree-Größen
        Dictionary<string, int> subtreeSizes = new Dictionary<string, int>();
        // Subtree sizes must exist before layout, because every sector is split by them. The
        // recursion expects predecessor links to form a tree without cycles.
        foreach (var root in roots)
            CalculateSubtreeSize(root, childrenDict, subtreeSizes);

        // Radial-Layout: Root bleibt in der Mitte, Kinder ordnen sich nach außen an
        Vector2 centerPos = Vector2.zero; // Start in der Mitte bleiben
        
        // WICHTIG: Korrigiere Root-Position auf die Mitte
        if (roots.Count == 1)
        {
            // A lone root sits at the center, and its children share the full circle at
            // _baseRadius.
            var root = roots[0];
            root.GetComponent<RectTransform>().anchoredPosition = centerPos;
            
            LayoutRadialSubtree(
                root,
                childrenDict,
                subtreeSizes,
                centerPos,
                0f,
                360f,
                _baseRadius,
                _radiusStep
            );
        }
        else
        {
            // Mehrere Roots: verteile sie symmetrisch um die Mitte
            int totalSubtreeSize = 0;
            foreach (var root in roots)
                totalSubtreeSize += subtreeSizes[root.progressRepresentation.id];

            float currentAngle = 0f;
            foreach (var root in roots)
            {
                int subtreeSize = subtreeSizes[root.progressRepresentation.id];
                // Several roots split the circle by size. Sizes 3 and 1 give 270 and 90 degrees,
                // with the roots at the middle angles 135 and 315 and radius _baseRadius. Their
                // children start one ring further out.
                float angleSpan = (360f * subtreeSize) / totalSubtreeSize;
                float midAngle = currentAngle + angleSpan * 0.5f;
                
                float rad = midAngle * Mathf.Deg2Rad;
                Vector2 posRoot = centerPos + new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * _baseRadius;
                root.GetComponent<RectTransform>().anchoredPosition = posRoot;

                LayoutRadialSubtree(
                    root,
                    childrenDict,
                    subtreeSizes,
                    centerPos,
                    currentAngle,
                    currentAngle + angleSpan,
                    _baseRadius + _radiusStep,
                    _radiusStep
                );

                currentAngle += angleSpan;
            }
        }
    }

    /// <summary>
    /// Places the children of node on a ring of the given radius inside the sector from startAngle
    /// to endAngle. Each child's subsector recurses one ring further out.
    /// </summary>
    private void LayoutRadialSubtree(
        ProgressItemUI node,
        Dictionary<string, List<ProgressItemUI>> childrenDict,
        Dictionary<string, int> subtreeSizes,
        Vector2 centerPos,
        float startAngle,
        float endAngle,
        float radius,
        float radiusStep)
    {
        // Verwende Progressions-ID statt Namen
        if (!childrenDict.TryGetValue(node.progressRepresentation.id, out var childrenList) || childrenList.Count == 0)
            return;

        // Berechne Gesamtgröße des Subbaums für Winkelproportionierung
        int totalSubtreeSize = 0;
        foreach (var child in childrenList)
            totalSubtreeSize += subtreeSizes[child.progressRepresentation.id];

        float currentAngle = startAngle;
        float totalAngleSpan = endAngle - startAngle;

        foreach (var child in childrenList)
        {
            int childSubtreeSize = subtreeSizes[child.progressRepresentation.id];
            // Every size is at least 1, so the divisor is never zero. In a 360 degree sector,
            // children of sizes 2 and 1 get 240 and 120 degrees, placed at 120 and 300 degrees.
            float childAngleSpan = (totalAngleSpan * childSubtreeSize) / totalSubtreeSize;

            // Position des Kindes
            float midAngle = currentAngle + childAngleSpan * 0.5f;
            float rad = midAngle * Mathf.Deg2Rad;
            Vector2 childPos = centerPos + new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * radius;
            child.GetComponent<RectTransform>().anchoredPosition = childPos;

            // Rekursiv: Kinder dieses Kindes mit vergrößerter Distanz
            LayoutRadialSubtree(
                child,
                childrenDict,
                subtreeSizes,
                centerPos,
                currentAngle,
                currentAngle + childAngleSpan,
                radius + radiusStep,
                radiusStep
            );

            currentAngle += childAngleSpan;
        }
    }

    /// <summary>
    /// Counts leaves: a node without children counts 1, and any other node counts the sum of its
    /// children, not itself. The count is stored per id for every node visited.
    /// </summary>
    private int CalculateSubtreeSize(
        ProgressItemUI node,
        Dictionary<string, List<ProgressItemUI>> childrenDict,
        Dictionary<string, int> subtreeSizes)
    {
        // Verwende Progressions-ID statt Namen
        if (!childrenDict.TryGetValue(node.progressRepresentation.id, out var childrenList) || childrenList.Count == 0)
        {
            subtreeSizes[node.progressRepresentation.id] = 1;
            return 1;
        }

        int totalSize = 0;
        foreach (var child in childrenList)
        {
            totalSize += CalculateSubtreeSize(child, childrenDict, subtreeSizes);
        }

        // A root whose children have sizes 2 and 1 gets 3, not 4, because inner nodes do not count
        // themselves.
        subtreeSizes[node.progressRepresentation.id] = totalSize;
        return totalSize;
    }
}
