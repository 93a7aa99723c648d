function onLoad()
    combo.name = "Sword and Knife"
    combo.primaryWeaponName = "Sword"
    combo.secondaryWeaponName = "Throwing Knife"
    combo.orderInUI = 0
    combo.augmentSlotPrices = { 3, 6 }
end

-- The run preparation panel asks whether the combo can be picked; it always can.
function isUnlocked()
    return true
end

-- The game runs these for the selected combo; the plain sword and knife need nothing extra.
function onWeaponComboSelected()
end

function onRunStart()
end

function onTriggerPressed(weapon, hand, hasSomethingInHand)
end

function onTriggerReleased(weapon, hand, hasSomethingInHand)
end

function onSecondaryButtonPressed(weapon, hand)
end
