-- Tables of the bill generator's data layer (GALRIVIA.Lanvavex.DataAccess.DALanvavexOutindentsq).
-- Flags are INT: the code compares them as strings with "1".

-- Source bills, written by the mini-program; d_type tells them apart.
CREATE TABLE IF NOT EXISTS fdz_businessbillmain (
  code VARCHAR(50) NOT NULL,
  d_type VARCHAR(20) NOT NULL,
  cancel INT NOT NULL DEFAULT 0,
  cr_date DATETIME NOT NULL,
  selltype VARCHAR(50),
  salestype VARCHAR(50),
  setmerchant_id VARCHAR(50),
  setdepot_id VARCHAR(50),
  merchant_id VARCHAR(50),
  depot_id VARCHAR(50),
  comment VARCHAR(500),
  distribution_user VARCHAR(50),
  KEY (code)
);
CREATE TABLE IF NOT EXISTS fdz_businessbillstyle (
  code VARCHAR(50) NOT NULL,
  style_id VARCHAR(50) NOT NULL,
  nums INT NOT NULL DEFAULT 0,
  j_cost DECIMAL(18,2),
  j_price DECIMAL(18,2),
  x_price DECIMAL(18,2),
  KEY (code)
);
CREATE TABLE IF NOT EXISTS fdz_businessbillsub (
  code VARCHAR(50) NOT NULL,
  style_id VARCHAR(50) NOT NULL,
  clothing_id VARCHAR(50) NOT NULL,
  qty_realistic INT NOT NULL DEFAULT 0,
  j_cost DECIMAL(18,2),
  j_price DECIMAL(18,2),
  x_price DECIMAL(18,2),
  discount DECIMAL(10,4),
  KEY (code)
);
CREATE TABLE IF NOT EXISTS fdz_tmboxmain (
  code VARCHAR(50) NOT NULL,
  cz_code VARCHAR(50) NOT NULL,
  box VARCHAR(20),
  depot_id VARCHAR(50),
  cancel INT NOT NULL DEFAULT 0,
  KEY (cz_code)
);
CREATE TABLE IF NOT EXISTS fdz_tmboxsub (
  code VARCHAR(50) NOT NULL,
  cz_code VARCHAR(50) NOT NULL,
  box VARCHAR(20),
  clothing_id VARCHAR(50) NOT NULL,
  qty INT NOT NULL DEFAULT 0,
  KEY (code)
);
CREATE TABLE IF NOT EXISTS fdz_expressub (
  code VARCHAR(50) NOT NULL,
  cz_code VARCHAR(50) NOT NULL,
  box_weight DECIMAL(10,2),
  KEY (code)
);

-- Bills: one definition of the main, style and SKU tables, the others made LIKE them.
CREATE TABLE IF NOT EXISTS u_outindentsq (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  code VARCHAR(50),
  ref_id VARCHAR(50),
  ref_code VARCHAR(50),
  selltype VARCHAR(50),
  salestype VARCHAR(50),
  chtype INT NOT NULL DEFAULT 0,
  tcsure INT NOT NULL DEFAULT 0,
  setmerchant_id VARCHAR(50),
  setdepot_id VARCHAR(50),
  merchant_id VARCHAR(50),
  depot_id VARCHAR(50),
  cr_name VARCHAR(50),
  cr_date DATETIME,
  cr_date2 DATETIME,
  comment VARCHAR(500),
  sure INT NOT NULL DEFAULT 0,
  sure1 INT NOT NULL DEFAULT 0,
  sure2 INT NOT NULL DEFAULT 0,
  sure3 INT NOT NULL DEFAULT 0,
  sure4 INT NOT NULL DEFAULT 0,
  sure5 INT NOT NULL DEFAULT 0,
  sure6 INT NOT NULL DEFAULT 0,
  sure7 INT NOT NULL DEFAULT 0,
  sure8 INT NOT NULL DEFAULT 0,
  sure9 INT NOT NULL DEFAULT 0,
  ss_date DATETIME,
  ss_id VARCHAR(50),
  ss_name VARCHAR(50),
  chksure INT NOT NULL DEFAULT 0,
  states INT NOT NULL DEFAULT 0,
  wms_states INT NOT NULL DEFAULT 0,
  ov_sure INT NOT NULL DEFAULT 0,
  ov_date DATETIME,
  ov_mid VARCHAR(50),
  ov_mdate DATETIME,
  nums INT NOT NULL DEFAULT 0,
  cost_amount DECIMAL(18,2) NOT NULL DEFAULT 0,
  j_amount DECIMAL(18,2) NOT NULL DEFAULT 0,
  x_amount DECIMAL(18,2) NOT NULL DEFAULT 0,
  KEY (ref_code),
  KEY (ref_id)
);
CREATE TABLE IF NOT EXISTS u_outindentsqstyle (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  ref_id VARCHAR(50) NOT NULL,
  maxcode VARCHAR(10),
  style_id VARCHAR(50),
  nums INT NOT NULL DEFAULT 0,
  j_cost DECIMAL(18,2),
  j_price DECIMAL(18,2),
  s_price DECIMAL(18,2),
  discount DECIMAL(10,4),
  x_price DECIMAL(18,2),
  KEY (ref_id)
);
CREATE TABLE IF NOT EXISTS u_outindentsqsub (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  ref_id VARCHAR(50) NOT NULL,
  style_ref_id VARCHAR(50),
  clothing_id VARCHAR(50),
  nums INT NOT NULL DEFAULT 0,
  j_cost DECIMAL(18,2),
  j_price DECIMAL(18,2),
  s_price DECIMAL(18,2),
  discount DECIMAL(10,4),
  x_price DECIMAL(18,2),
  ov_sure INT NOT NULL DEFAULT 0,
  KEY (ref_id)
);
CREATE TABLE IF NOT EXISTS u_quota LIKE u_outindentsq;
CREATE TABLE IF NOT EXISTS u_quotastyle LIKE u_outindentsqstyle;
CREATE TABLE IF NOT EXISTS u_quotasub LIKE u_outindentsqsub;
CREATE TABLE IF NOT EXISTS u_moveplan LIKE u_outindentsq;
CREATE TABLE IF NOT EXISTS u_moveplanstyle LIKE u_outindentsqstyle;
CREATE TABLE IF NOT EXISTS u_moveplansub LIKE u_outindentsqsub;
CREATE TABLE IF NOT EXISTS u_sell LIKE u_outindentsq;
CREATE TABLE IF NOT EXISTS u_sellstyle LIKE u_outindentsqstyle;
CREATE TABLE IF NOT EXISTS u_sellsub LIKE u_outindentsqsub;
CREATE TABLE IF NOT EXISTS u_move LIKE u_outindentsq;
CREATE TABLE IF NOT EXISTS u_movestyle LIKE u_outindentsqstyle;
CREATE TABLE IF NOT EXISTS u_movesub LIKE u_outindentsqsub;
CREATE TABLE IF NOT EXISTS u_msell LIKE u_outindentsq;
CREATE TABLE IF NOT EXISTS u_msellstyle LIKE u_outindentsqstyle;
CREATE TABLE IF NOT EXISTS u_msellsub LIKE u_outindentsqsub;
-- Return approvals, read when a return application is closed.
CREATE TABLE IF NOT EXISTS u_outindentchk LIKE u_outindentsq;

-- Packing.
CREATE TABLE IF NOT EXISTS u_selljh (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  code VARCHAR(50),
  sure INT NOT NULL DEFAULT 0,
  finish INT NOT NULL DEFAULT 0,
  ss_flag INT NOT NULL DEFAULT 0,
  ss_id VARCHAR(50),
  ss_date DATETIME,
  chksure INT NOT NULL DEFAULT 0,
  wms_states INT NOT NULL DEFAULT 0,
  KEY (code)
);
CREATE TABLE IF NOT EXISTS u_tmbox (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  code VARCHAR(50),
  cz_code VARCHAR(50),
  cz_id VARCHAR(50),
  box VARCHAR(20),
  dtype INT NOT NULL DEFAULT 0,
  depot_id VARCHAR(50),
  sure INT NOT NULL DEFAULT 0,
  ovsure INT NOT NULL DEFAULT 0,
  chksure INT NOT NULL DEFAULT 0,
  p_date DATETIME,
  p_name VARCHAR(50),
  comment VARCHAR(500),
  nums INT NOT NULL DEFAULT 0,
  KEY (code),
  KEY (cz_id)
);
CREATE TABLE IF NOT EXISTS u_tmboxsub (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  tmbox_id VARCHAR(50) NOT NULL,
  clothing_id VARCHAR(50),
  qty_chk INT NOT NULL DEFAULT 0,
  KEY (tmbox_id)
);
-- The bill's box counters.
CREATE TABLE IF NOT EXISTS u_sellboxcount (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  sell_mount INT NOT NULL DEFAULT 0,
  sell_box1mount INT NOT NULL DEFAULT 0,
  sell_box2mount INT NOT NULL DEFAULT 0,
  tmbox_manid VARCHAR(50),
  tmbox_date DATETIME,
  tmbox_mount INT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS u_express (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  sure INT NOT NULL DEFAULT 0,
  sell_id VARCHAR(50) NOT NULL,
  cr_name VARCHAR(50),
  cr_date DATETIME,
  p_boxcount INT NOT NULL DEFAULT 0,
  p_date DATETIME,
  p_name VARCHAR(50),
  source INT NOT NULL DEFAULT 0,
  KEY (sell_id)
);
CREATE TABLE IF NOT EXISTS u_expressub (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  p_id VARCHAR(50) NOT NULL,
  sure INT NOT NULL DEFAULT 0,
  p_box1amount INT NOT NULL DEFAULT 0,
  bill_code VARCHAR(50),
  box_weight DECIMAL(10,2),
  p_box2date DATETIME,
  p_box2name VARCHAR(50),
  KEY (p_id)
);
CREATE TABLE IF NOT EXISTS u_logistics (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  sell_id VARCHAR(50) NOT NULL,
  cr_date DATETIME,
  set_company VARCHAR(100),
  set_name VARCHAR(50),
  set_province VARCHAR(50),
  set_phone VARCHAR(50),
  set_address VARCHAR(200),
  get_company VARCHAR(100),
  get_name VARCHAR(50),
  get_province VARCHAR(50),
  get_phone VARCHAR(50),
  get_address VARCHAR(200),
  exp_number VARCHAR(50),
  exp_name VARCHAR(50),
  exp_weight VARCHAR(20),
  status_date DATETIME,
  status_id VARCHAR(50),
  KEY (sell_id)
);

-- Which bill was made from which.
CREATE TABLE IF NOT EXISTS u_formref (
  id VARCHAR(50) NOT NULL PRIMARY KEY,
  ref_from INT NOT NULL DEFAULT 0,
  ref_id VARCHAR(50) NOT NULL,
  ref_form_id INT NOT NULL,
  form_id INT NOT NULL,
  ov_sure INT NOT NULL DEFAULT 0,
  KEY (ref_id)
);

CREATE TABLE IF NOT EXISTS api_log (
  id INT AUTO_INCREMENT PRIMARY KEY,
  typename VARCHAR(100),
  status INT NOT NULL DEFAULT 0,
  ApiID VARCHAR(50),
  ApiCode VARCHAR(50),
  ApiParam TEXT,
  ApiResult VARCHAR(500),
  time DATETIME
);

-- Closes an allocation order's SKU lines.
CREATE OR REPLACE PROCEDURE proc_ovsure_quota(IN quota_id VARCHAR(50))
  UPDATE u_quotasub SET ov_sure = 1 WHERE ref_id = quota_id;
