function onLoad()
    combo.name = "Flail and Bomb"
    combo.primaryWeaponName = "Flail"
    combo.secondaryWeaponName = "Bomb"
    combo.primaryWeapon = game.stringToObjectMapper.GetObject(objects.WEAPON_PLAYER_FLAIL)
    combo.secondaryWeapon = game.stringToObjectMapper.GetObject(objects.WEAPON_PLAYER_FLAIL_BOMB)
    combo.orderInUI = 2
    combo.augmentSlotPrices = { 3, 6 }
end

-- Unlocked once all its parts were found.
function isUnlocked()
    return game.LoadInt(saveKeys.FLAIL_PARTS_PICKUP_COUNT, 0) >= saveKeys.MAXIMUM_FLAIL_PARTS
end

function onWeaponComboSelected()
end

function onRunStart()
end

function CreateAugmentView()
    augmentShop.DefineAugmentUIButton(combo, true, 0, -1, 0)
    augmentShop.DefineAugmentUIButton(combo, false, 1, 1, 0)
end

-- The other hand's trigger forms a bomb from the flail's head; letting go throws it.
function onTriggerPressed(weapon, hand, hasSomethingInHand)
    if weapon == game.inventory.currentSecondaryWeapon and hand == game.inventory.secondaryWeaponHand and not hasSomethingInHand then
        weapon.EquipWeapon(hand)
    end
end

function onTriggerReleased(weapon, hand, hasSomethingInHand)
    if weapon == game.inventory.currentSecondaryWeapon and weapon.EquippedHand == hand then
        weapon.UnequipWeapon()
    end
end

-- The secondary button of the flail's hand takes it up and puts it away.
function onSecondaryButtonPressed(weapon, hand)
    if weapon.IsEquipped then
        weapon.UnequipWeapon()
    else
        weapon.EquipWeapon(hand)
    end
end
