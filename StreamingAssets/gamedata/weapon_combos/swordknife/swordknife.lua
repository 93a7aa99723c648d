function onLoad()
    combo.name = "Sword and Knife"
    combo.primaryWeaponName = "Sword"
    combo.secondaryWeaponName = "Throwing Knife"
    combo.primaryWeapon = game.stringToObjectMapper.GetObject(objects.WEAPON_PLAYER_SWORD)
    combo.secondaryWeapon = game.stringToObjectMapper.GetObject(objects.WEAPON_PLAYER_THROWING_KNIFE)
    combo.orderInUI = 0
    combo.augmentSlotPrices = { 3, 6 }
end

-- The run preparation panel asks whether the combo can be picked; it always can.
function isUnlocked()
    return true
end

-- The game runs these for the selected combo.
function onWeaponComboSelected()
end

function onRunStart()
end

-- The beast blood shop builds the combo's augment slots through this: the primary weapon's slot and the secondary's.
function CreateAugmentView()
    augmentShop.DefineAugmentUIButton(combo, true, 0, -1, 0)
    augmentShop.DefineAugmentUIButton(combo, false, 1, 1, 0)
end

-- The knife hand's trigger calls the knife into the hand; letting go throws it.
function onTriggerPressed(weapon, hand, hasSomethingInHand)
    if weapon == game.inventory.currentSecondaryWeapon and hand == game.inventory.secondaryWeaponHand and not hasSomethingInHand then
        weapon.EquipWeapon(hand)
    end
end

function onTriggerReleased(weapon, hand, hasSomethingInHand)
    if weapon == game.inventory.currentSecondaryWeapon and hand == game.inventory.secondaryWeaponHand then
        weapon.OnTriggerInputReleased(hand.handType)
        if weapon.EquippedHand == hand then
            weapon.UnequipWeapon()
        end
    end
end

-- The secondary button of the sword's hand draws the sword and puts it away.
function onSecondaryButtonPressed(weapon, hand)
    if weapon.IsEquipped then
        weapon.UnequipWeapon()
    else
        weapon.EquipWeapon(hand)
    end
end
