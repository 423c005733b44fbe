// La fiche d'un code d'arrêt (BsodInfo) est aussi appelée BsodCodeInfo par la fenêtre
// des écrans bleus : un seul type sous les deux noms.
global using BsodCodeInfo = DiskCloner.BsodInfo;
