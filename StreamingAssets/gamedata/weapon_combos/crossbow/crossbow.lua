function onLoad()
    combo.name = "Crossbow and Knife"
    combo.primaryWeaponName = "Crossbow"
    combo.secondaryWeaponName = "Throwing Knife"
    combo.primaryWeapon = game.stringToObjectMapper.GetObject(objects.WEAPON_PLAYER_CROSSBOW)
    combo.secondaryWeapon = game.stringToObjectMapper.GetObject(objects.WEAPON_PLAYER_THROWING_KNIFE)
    combo.orderInUI = 1
    combo.augmentSlotPrices = { 3, 6 }
end

-- Unlocked once all its parts were found.
function isUnlocked()
    return game.LoadInt(saveKeys.CROSSBOW_PARTS_PICKUP_COUNT, 0) >= saveKeys.MAXIMUM_CROSSBOW_PARTS
end

function onWeaponComboSelected()
end

function onRunStart()
end

function CreateAugmentView()
    augmentShop.DefineAugmentUIButton(combo, true, 0, -1, 0)
    augmentShop.DefineAugmentUIButton(combo, false, 1, 1, 0)
end

-- The crossbow shoots on its own trigger; the other hand loads it at the string, or calls the knife and throws it.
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

-- The secondary button of the crossbow's hand takes it up and puts it away.
function onSecondaryButtonPressed(weapon, hand)
    if weapon.IsEquipped then
        weapon.UnequipWeapon()
    else
        weapon.EquipWeapon(hand)
    end
end
