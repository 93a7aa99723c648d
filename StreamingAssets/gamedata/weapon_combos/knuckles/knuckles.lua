function onLoad()
    combo.name = "Knuckles"
    combo.primaryWeaponName = "Knuckles"
    combo.secondaryWeaponName = "Knuckles"
    combo.primaryWeapon = game.stringToObjectMapper.GetObject("weapon_player_knuckles")
    combo.secondaryWeapon = combo.primaryWeapon
    combo.orderInUI = 3
    combo.augmentSlotPrices = { 3, 6 }
end

function isUnlocked()
    return true
end

function onWeaponComboSelected()
end

function onRunStart()
end

function CreateAugmentView()
    augmentShop.DefineAugmentUIButton(combo, true, 0, -1, 0)
    augmentShop.DefineAugmentUIButton(combo, false, 1, 1, 0)
end

-- A knuckle's trigger aims its blink attack (held) or dashes (pressed twice).
function onTriggerPressed(weapon, hand, hasSomethingInHand)
    if weapon.EquippedHand == hand then
        weapon.OnTriggerPressed()
    end
end

function onTriggerReleased(weapon, hand, hasSomethingInHand)
    if weapon.EquippedHand == hand then
        weapon.OnTriggerReleased()
    end
end

-- The secondary button of the first knuckle's hand puts both knuckles on and takes them off.
function onSecondaryButtonPressed(weapon, hand)
    local other = game.inventory.currentSecondaryWeapon
    if weapon.IsEquipped then
        weapon.UnequipWeapon()
        other.UnequipWeapon()
    else
        weapon.EquipWeapon(hand)
        other.EquipWeapon(game.inventory.secondaryWeaponHand)
    end
end
