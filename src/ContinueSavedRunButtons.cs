/*
 * Hover behavior for the saved-run panel's continue, delete and start-new-run buttons. The
 * continue and delete buttons reach the prepare screen held by their ContinueSavedRunUI. They call
 * ShowHoverInfo on whichever of UIPrepareRun, UIPrepareArena or SeerUI that screen is, and pass a
 * zero position and null text to hide the info. The start-new-run button talks to a UIPrepareBase
 * directly and warns when a run can't start or no save slot is free.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ContinueSavedRunButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public ContinueSavedRunUI savedRunUi;

    public void OnPointerEnter(PointerEventData eventData)
    {
        var translationPrefix = "saved_runs_cant_continue_";
        var red = "<color=red>";
        var yellow = "<color=yellow>";


        // Each reason maps to translated text with a color tag: red for incompatible players,
        // yellow for players not ready or not joined, and an empty string for NONE or any other
        // value.
        var translationId = savedRunUi.GetCantContinueReason() switch
        {
            ContinueSavedRunUI.CANT_CONTINUE_REASON.INCOMPATIBLE_PLAYERS => red + LocalizationInterpreter.GetTranslation(translationPrefix + "incompatible_players"),
            ContinueSavedRunUI.CANT_CONTINUE_REASON.NOT_ALL_PLAYERS_READY => yellow + LocalizationInterpreter.GetTranslation(translationPrefix + "not_all_players_ready"),
            ContinueSavedRunUI.CANT_CONTINUE_REASON.NOT_ALL_PLAYERS_JOINED => yellow + LocalizationInterpreter.GetTranslation(translationPrefix + "not_all_players_joined"),
            ContinueSavedRunUI.CANT_CONTINUE_REASON.NONE => "",
            _ => ""
        };

        // An empty result means nothing blocks continuing, so any hover info already shown is
        // hidden instead.
        if (translationId != "")
        {
            // Type patterns are tested in order and the first match wins; a screen of any other
            // type gets no hover info.
            switch (savedRunUi.RunPrepareScreen)
            {
                case UIPrepareRun:
                    (savedRunUi.RunPrepareScreen as UIPrepareRun).ShowHoverInfo(transform.position, translationId);
                    break;
                case UIPrepareArena:
                    (savedRunUi.RunPrepareScreen as UIPrepareArena).ShowHoverInfo(transform.position, translationId);
                    break;
                case SeerUI:
                    (savedRunUi.RunPrepareScreen as SeerUI).ShowHoverInfo(transform.position, translationId);
                    break;
                default: break;
            }
        }
        else
        {
            switch (savedRunUi.RunPrepareScreen)
            {
                case UIPrepareRun:
                    (savedRunUi.RunPrepareScreen as UIPrepareRun).ShowHoverInfo(Vector3.zero, null);
                    break;
                case UIPrepareArena:
                    (savedRunUi.RunPrepareScreen as UIPrepareArena).ShowHoverInfo(Vector3.zero, null);
                    break;
                case SeerUI:
                    (savedRunUi.RunPrepareScreen as SeerUI).ShowHoverInfo(Vector3.zero, null);
                    break;
                default: break;
            }
        }
    }

    /// <summary>
    /// Leaving hides the info on the same three screen types.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        switch (savedRunUi.RunPrepareScreen)
        {
            case UIPrepareRun:
                (savedRunUi.RunPrepareScreen as UIPrepareRun).ShowHoverInfo(Vector3.zero, null);
                break;
            case UIPrepareArena:
                (savedRunUi.RunPrepareScreen as UIPrepareArena).ShowHoverInfo(Vector3.zero, null);
                break;
            case SeerUI:
                (savedRunUi.RunPrepareScreen as SeerUI).ShowHoverInfo(Vector3.zero, null);
                break;
            default: break;
        }
    }
}

/// <summary>
/// Delete button for a saved run; the press is forwarded to ContinueSavedRunUI, which removes the
/// save and refreshes the prepare screen's buttons.
/// </summary>
public class ContinueSavedRunDeleteButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public ContinueSavedRunUI savedRunUi;

    public void DeleteSavedRun()
    {
        savedRunUi.DeleteSavedRun();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Unlike the continue button, the delete hint has no color tag and is shown on every
        // hover.
        var translationId = LocalizationInterpreter.GetTranslation("delete_saved_run");

        switch (savedRunUi.RunPrepareScreen)
        {
            case UIPrepareRun:
                (savedRunUi.RunPrepareScreen as UIPrepareRun).ShowHoverInfo(transform.position, translationId);
                break;
            case UIPrepareArena:
                (savedRunUi.RunPrepareScreen as UIPrepareArena).ShowHoverInfo(transform.position, translationId);
                break;
            case SeerUI:
                (savedRunUi.RunPrepareScreen as SeerUI).ShowHoverInfo(transform.position, translationId);
                break;
            default: break;
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        switch (savedRunUi.RunPrepareScreen)
        {
            case UIPrepareRun:
                (savedRunUi.RunPrepareScreen as UIPrepareRun).ShowHoverInfo(Vector3.zero, null);
                break;
            case UIPrepareArena:
                (savedRunUi.RunPrepareScreen as UIPrepareArena).ShowHoverInfo(Vector3.zero, null);
                break;
            case SeerUI:
                (savedRunUi.RunPrepareScreen as SeerUI).ShowHoverInfo(Vector3.zero, null);
                break;
            default: break;
        }
    }
}

public class ContinueSavedRunStartNewRunButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public UIPrepareBase prepareBase;

    public void OnPointerEnter(PointerEventData eventData)
    {
        // The result of CanStartRun is stored as cantStartRun; when it is false, a non-empty
        // reason is shown in yellow and the slot check is skipped.
        var cantStartRun = prepareBase.CanStartRun(out string reason);

        if (!cantStartRun)
        {
            if (!string.IsNullOrEmpty(reason))
            {
                var yellow = "<color=yellow>";
                prepareBase.ShowHoverInfo(transform.position, yellow + reason);
            }

            return;
        }

        // When a run can start, the slot warning appears only if more than one slot exists in
        // total and none is free for this game mode; otherwise nothing is shown.
        if (RunSaveManager.GetTotalSlotCount() != 1 && !RunSaveManager.HasSlotAvailable(prepareBase.associatedGameMode))
        {
            var translationId = LocalizationInterpreter.GetTranslation("saved_runs_cant_start_mp_all_slots_occupied");
            var yellow = "<color=yellow>";
            prepareBase.ShowHoverInfo(transform.position, yellow + translationId);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        prepareBase.DisableHoverInfo();
    }

    /// <summary>
    /// Same as pointer exit, for callers that have no pointer event.
    /// </summary>
    public void DisableHoverInfo()
    {
        prepareBase.DisableHoverInfo();
    }
}
