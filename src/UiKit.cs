namespace SeidrEnchanting;
