CREATE TABLE IF NOT EXISTS `bd_objectspawner` (
  `id` INT NOT NULL AUTO_INCREMENT,
  `model` VARCHAR(128) NOT NULL,
  `coords` VARCHAR(128) NOT NULL,
  `rotation` VARCHAR(128) NOT NULL,
  `identifier` VARCHAR(64) NOT NULL,
  `discord` VARCHAR(64) NOT NULL,
  `group` VARCHAR(64) NULL,
  `isHard` BOOLEAN NOT NULL DEFAULT 0,
  PRIMARY KEY (`id`)
);
