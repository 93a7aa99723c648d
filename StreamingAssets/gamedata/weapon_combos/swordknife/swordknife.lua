function onLoad()
    combo.name = "Sword and Knife"
    combo.primaryWeaponName = "Sword"
    combo.secondaryWeaponName = "Throwing Knife"
    combo.orderInUI = 0
    combo.augmentSlotPrices = { 3, 6 }
end
