function onLoad()
    combo.name = "Magic Orb and Book"
    combo.primaryWeaponName = "Magic Orb"
    combo.secondaryWeaponName = "Magic Book"
    combo.primaryWeapon = game.stringToObjectMapper.GetObject(objects.WEAPON_PLAYER_MAGIC_ORB)
    combo.secondaryWeapon = game.stringToObjectMapper.GetObject(objects.WEAPON_PLAYER_MAGIC_BOOK)
    combo.orderInUI = 4
    combo.augmentSlotPrices = { 3, 6 }
end

-- Unlocked once all its parts were found.
function isUnlocked()
    return game.LoadInt(saveKeys.TOME_PARTS_PICKUP_COUNT, 0) >= saveKeys.MAXIMUM_TOME_PARTS
end

function onWeaponComboSelected()
end

function onRunStart()
end

function CreateAugmentView()
    augmentShop.DefineAugmentUIButton(combo, true, 0, -1, 0)
    augmentShop.DefineAugmentUIButton(combo, false, 1, 1, 0)
end

-- The orb's trigger draws a charge ball from the book, letting go casts it; the book's trigger opens its special charge.
function onTriggerPressed(weapon, hand, hasSomethingInHand)
    if weapon.EquippedHand ~= hand then
        return
    end
    if weapon == game.inventory.currentPrimaryWeapon then
        weapon.TryChargingWand()
    else
        weapon.TryChargingBook()
    end
end

function onTriggerReleased(weapon, hand, hasSomethingInHand)
    if weapon.EquippedHand ~= hand then
        return
    end
    if weapon == game.inventory.currentPrimaryWeapon then
        weapon.UnchargeWand()
    else
        weapon.UnchargeBook()
    end
end

-- The secondary button of the orb's hand takes up the book (and with it the orb) and puts both away.
function onSecondaryButtonPressed(weapon, hand)
    local book = game.inventory.currentSecondaryWeapon
    if book.IsEquipped then
        book.UnequipWeapon()
    else
        book.EquipWeapon(game.inventory.secondaryWeaponHand)
    end
end
